/*
 * Offers a static WriteLine call whose empty body ignores the message.
 */
namespace ObnoZa.Services
{
    internal static class DeviceLog
    {
        public static void WriteLine(string message)
        {
        }
    }
}
