/*
 * Names the display states a view can be in.
 */
namespace MediaInfoViewer.ViewModels
{
    public enum ViewState
    {
        Empty,
        Loading,
        Loaded,
        Error,
        Compare
    }
}
