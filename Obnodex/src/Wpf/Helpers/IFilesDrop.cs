namespace Obnodex.Wpf.Helpers
{
    /// <summary>
    /// A view model that takes the files dropped on its view (full paths).
    /// </summary>
    public interface IFilesDrop
    {
        void OnFilesDrop(string[] files);
    }
}
