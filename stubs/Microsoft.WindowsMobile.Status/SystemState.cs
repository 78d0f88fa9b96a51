// Stand-in for the device's Microsoft.WindowsMobile.Status: this machine has no phone radio and no text messages.
namespace Microsoft.WindowsMobile.Status
{
    public static class SystemState
    {
        public static bool PhoneRadioPresent
        {
            get { return false; }
        }

        public static int MessagingSmsUnread
        {
            get { return 0; }
        }
    }
}
