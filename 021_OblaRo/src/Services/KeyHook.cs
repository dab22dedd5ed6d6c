/*
 * Callback type receiving a key hook's completed capture as a string.
 */
namespace OblaRo.Services;

public delegate void KeyHookCaptureComplete(string capture);
