using SpiderEye;

namespace JALTENIA.SoftwareCenter.Api.V2;

/// <summary>
/// The window's dialog API for its page; it holds the window its dialogs belong to.
/// </summary>
internal class DialogApiBridgeV2(Window window)
{
    private readonly Window _window = window;
}
