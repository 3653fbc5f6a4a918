/*
 * Static helpers that report lifecycle states to a status controller, each passing a fixed status
 * word plus an optional message.
 */
using SharedCS.ZaldeVioUIHelper;

namespace SharedCS
{
    public class ServerCommunicator
    {
        public static void sendStarted(GCStatusController controller, string message = null)
        {
            // With no controller, nothing is sent, so callers without a status link need no check
            // of their own.
            if (controller != null)
                controller.sendStatus("Starting", message);
        }

        public static void sendStopped(GCStatusController controller, string message = null)
        {
            if (controller != null)
                controller.sendStatus("Stopping", message);
        }
        public static void sendCrashed(GCStatusController controller, string message = null)
        {
            if (controller != null)
                controller.sendStatus("Crashed", message);
        }
    }
}
