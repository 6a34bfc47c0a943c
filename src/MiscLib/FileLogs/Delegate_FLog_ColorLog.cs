/*
 * Callback that receives a colour with a piece of log text.
 */
using System.Drawing;

namespace MiscLib.FileLogs
{
    public delegate void Delegate_FLog_ColorLog(Color color, string text);
}
