/*
 * Declares the callback shapes for device-list changes and request/response pairs, plus options
 * for text alignment and language.
 */
namespace PMS105CL
{
    public delegate void ON_DEVICE_LIST_CHANGED(string deviceId, D16ScreenInfo info);

    public delegate void PMSProtocolEvent(PMSProtocol req, PMSProtocol res);

    public enum Text_ALIGN
    {
        Right,
        Center,
        Left
    }

    public enum Text_LANG
    {
        Arabic, English
    }
}
