// Stand-in for the Plugin.Messaging package, which no registry serves here: only the members RensaDex calls.
// A call is only printed to stdout as "CALL <number>".
using System;

namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        public static MessagingImplementation Current { get; } = new MessagingImplementation();
    }

    public class MessagingImplementation
    {
        public PhoneCallTask PhoneDialer { get; } = new PhoneCallTask();
    }

    public class PhoneCallTask
    {
        public bool CanMakePhoneCall => true;

        public void MakePhoneCall(string number)
        {
            Console.WriteLine("CALL " + number);
        }
    }
}
