// Stand-in for the host program's file helper: retries an action that fails with an IOException, such as a file another program holds open.
using System;
using System.IO;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        private const int Attempts = 5;

        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
