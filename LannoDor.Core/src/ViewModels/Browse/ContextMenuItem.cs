/*
 * Describes one context-menu entry: its label, image, colour type and an optional action taking a
 * view model and an item; HasAction is true only when Action is set.
 */
using System;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Browse
{
    public class ContextMenuItem
    {
        public string Name { get; set; }
        public Action<BaseViewModel, SelectableItemViewModel> Action { get; set; }
        public bool HasAction => Action != null;
        public string ImageUrl { get; set; }
        public ContextColorType ContextColorType { get; set; }
    }
}
