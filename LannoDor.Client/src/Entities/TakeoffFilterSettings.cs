namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The takeoff filters a user set in a project; kept in ProjectSettings.
    /// </summary>
    public class TakeoffFilterSettings
    {
        public bool HideAllAnnotations { get; set; }

        public bool HideAllTakeoffs { get; set; }

        public int[] SelectedTakeoffTemplates { get; set; }

        public int[] SelectedTakeoffLabels { get; set; }

        public int[] SelectedTakeoffTags { get; set; }
    }
}
