using System;

namespace FenreRix.VSInterop
{
    // The object parameters carry EnvDTE objects without naming an EnvDTE version, so one
    // interface serves every Visual Studio version.
    public delegate void DocumentEventHandler(object document);
    public delegate void TextEditorLineChangedEventHandler(object startPoint, object endPoint, int hint);
    public delegate void WindowActivatedEventHandler(object gotFocus, object lostFocus);
    public delegate void WindowEventHandler(object window);
    public delegate void CommandEventHandler(string guid, int id, object customIn, object customOut);

    /// <summary>
    /// Visual Studio automation events and window access, implemented once per Visual Studio
    /// version and created by Factory.
    /// </summary>
    public interface IVSInterop
    {
        event DocumentEventHandler DocumentOpened;
        event DocumentEventHandler DocumentClosing;
        event DocumentEventHandler DocumentSaved;
        event TextEditorLineChangedEventHandler TextEditorLineChanged;
        event WindowActivatedEventHandler WindowActivated;
        event WindowEventHandler WindowClosing;
        event CommandEventHandler CommandAfterExecute;

        IntPtr WindowHWnd(object window);
    }
}
