/*
 * Keeps bounded undo and redo stacks of actions, each tagged with the page that was current when
 * it was pushed, and applies one move at a time. Push adds a step, evicts the oldest step beyond
 * MaxSteps and clears redo; Clear empties both stacks. Undo and Redo first wait for pending saves,
 * then pop steps until one applies, and move that step to the other stack. Changed fires after
 * each push or clear and at the start and end of every move.
 */
namespace LannoDor.Core.ViewModels.Viewer.Undo
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	public class AnnotationHistory
	{
		public const int MaxSteps = 50;

		private readonly LinkedList<Step> _undoSteps = new LinkedList<Step>();
		private readonly LinkedList<Step> _redoSteps = new LinkedList<Step>();
		private readonly Func<Task> _waitForSaves;
		private readonly Func<int> _currentPage;
		/// <summary>
		/// Bumped by Push and Clear so that a running Move can notice the stacks changed while it
		/// awaited.
		/// </summary>
		private int _version;
		private bool _isApplying;

		public event EventHandler Changed;

		public AnnotationHistory(Func<Task> waitForSaves = null, Func<int> currentPage = null)
		{
			_waitForSaves = waitForSaves ?? (() => Task.CompletedTask);
			_currentPage = currentPage ?? (() => 0);
		}

		public bool CanUndo => !_isApplying && _undoSteps.Count > 0;

		public bool CanRedo => !_isApplying && _redoSteps.Count > 0;

		/// <summary>
		/// Unlike CanUndo, this ignores whether a move is in progress.
		/// </summary>
		public bool HasUndoSteps => _undoSteps.Count > 0;

		public bool HasRedoSteps => _redoSteps.Count > 0;

		public bool IsLatestStep(IUndoableAction action)
		{
			// True only when the action is the newest undo step, the redo stack is empty and no
			// move is running.
			return action != null && !_isApplying && _redoSteps.Count == 0 && ReferenceEquals(_undoSteps.Last?.Value.Action, action);
		}

		public void Push(IUndoableAction action)
		{
			_undoSteps.AddLast(new Step(action, _currentPage()));
			// With 50 steps already stored, the 51st push evicts the oldest one.
			if (_undoSteps.Count > MaxSteps)
			{
				_undoSteps.RemoveFirst();
			}

			_redoSteps.Clear();
			_version++;
			RaiseChanged();
		}

		public void Clear()
		{
			_undoSteps.Clear();
			_redoSteps.Clear();
			_version++;
			RaiseChanged();
		}

		public Task<Step> Undo() => Move(_undoSteps, _redoSteps, action => action.Undo());

		public Task<Step> Redo() => Move(_redoSteps, _undoSteps, action => action.Redo());

		private async Task<Step> Move(LinkedList<Step> from, LinkedList<Step> to, Func<IUndoableAction, Task<bool>> apply)
		{
			// Returns null when a move is already running or there is nothing to move.
			if (_isApplying || from.Count == 0)
			{
				return null;
			}

			int version = _version;
			_isApplying = true;
			RaiseChanged();

			try
			{
				await _waitForSaves();

				while (from.Count > 0 && version == _version)
				{
					Step step = from.Last.Value;
					// The step is removed before it is applied; if the action reports failure it
					// is discarded and the next older step is tried.
					from.RemoveLast();

					if (await apply(step.Action))
					{
						// If Push or Clear ran during the apply, the step is still returned but
						// not added to the other stack.
						if (version == _version)
						{
							to.AddLast(step);
						}

						return step;
					}
				}

				return null;
			}
			finally
			{
				_isApplying = false;
				RaiseChanged();
			}
		}

		private void RaiseChanged()
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Page comes from the currentPage callback, or 0 when none was given.
		/// </summary>
		public sealed record Step(IUndoableAction Action, int Page);
	}
}
