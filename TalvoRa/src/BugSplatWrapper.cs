using System;
using System.Reflection;
using System.Runtime.InteropServices; //Marshal
using System.Threading;
using System.Threading.Tasks;
using BugSplat;

namespace TalvoRa
{
   /// <summary>
   /// Wrapper around BugSplat to address two deficiencies:
   ///   1) Callbacks provided by BugSplat to MSNET applications (UnhandledException,
   ///       ThreadException, UnobservedTaskException) throw an exception at the
   ///       termination point in the call stack, preventing stack unwinding from
   ///       occurring. In order to avoid leaking native resources that require
   ///       stack unwinding, we protect our calls into BugSplat from which the
   ///       exceptions originate and roll back any incomplete actions.
   ///   2) Under normal crash conditions, none of these three handlers are actually
   ///       called. Instead, the crash traps down to the thread's top-level routine.
   ///       This behaviour causes Windows to shut down the process before the user
   ///       has a chance to see the BugSplat GUI. At the top-level routine, we
   ///       recreate (not precisely, but good enough) the exception and merely
   ///       invoke these three handlers. To recreate the exception, we take the
   ///       exception, passed in to us in the handler's arguments and wrap it
   ///       one level deeper, then we try to restore the stack trace data, culminating
   ///       with re-throwing the wrapped exception. Finally, we use our protected
   ///       call to BugSplat that is in our handler, so that returning normally to
   ///       the top-level routine in case of BugSplat's termination exception is safe.
   /// </summary>
   public static class BugSplatWrapper
   {
      /// <summary>
      /// Thrown only inside handle_crash so the handler runs with a live managed exception whose
      /// inner exception is the original crash.
      /// </summary>
      public class FatalWrapperException : Exception
      {
         public FatalWrapperException(Exception e) : base("Workaround; view the inner exception for details", e)
         {
         }
      }

      /// <summary>
      /// Shape of ExceptionDispatchInfo.Throw, so the instance method can be bound as a
      /// parameterless delegate.
      /// </summary>
      public delegate void ThrowDel();

      /// <summary>
      /// This method wraps the BugSplat exception handlers and prevents termination events.
      /// </summary>
      private static void handle_crash(object exception, Action handler)
      {
         // Every path ends by calling handler exactly once; the outer catch covers failures in the
         // rethrow machinery itself, and the reporter's termination exception when it lands there.
         bool handled = false;
         Action reporter = handler;
         handler = () => { handled = true; reporter(); };
         try
         {
            Exception ex = exception as Exception;
            // Non-Exception throw objects cannot be wrapped or rethrown, so the handler gets them
            // as-is.
            if (ex == null)
            {
               handler();
               return;
            }

            // A non-zero pointer means a native exception record is already active, so no
            // resurrection is needed.
            IntPtr exception_pointers = Marshal.GetExceptionPointers();
            if (exception_pointers != IntPtr.Zero)
            {
               // execution stack is caught in native-to-managed boundary inside runtime
               handler();
               return;
            }

            // resurrect the exception along with the stack trace
            Action do_it = delegate
            {
               try
               {
                  // Without ExceptionDispatchInfo the original trace survives only as the inner
                  // exception of this wrapper.
                  throw new FatalWrapperException(ex);
               }
               catch (FatalWrapperException)
               {
                  handler();
               }
            };

            // use .net internals for now
            Type dispatch_info_type = Type.GetType("System.Runtime.ExceptionServices.ExceptionDispatchInfo");
            // The lookup is by name, so a runtime lacking the type falls back to the plain
            // wrapper.
            if (dispatch_info_type == null)
            {
               do_it();
               return;
            }

            object dispatcher = null;
            try
            {
               // Capture keeps the original stack trace so the later Throw rethrows ex with that
               // trace intact.
               dispatcher = dispatch_info_type.InvokeMember("Capture",
                                                            BindingFlags.InvokeMethod
                                                            | BindingFlags.Static
                                                            | BindingFlags.Public,
                                                            null, null, new object[] { ex });
            }
            catch (Exception)
            {
            }

            // Capture failures are swallowed above; a null result here sends the flow to the
            // wrapper fallback.
            if (dispatcher == null)
            {
               do_it();
               return;
            }

            ThrowDel dispatcher_land = null;
            try
            {
               // CreateDelegate can throw or give null; both cases use the wrapper fallback below.
               dispatcher_land =
                  Delegate.CreateDelegate(typeof(ThrowDel),
                                          dispatcher, "Throw") as ThrowDel;
            }
            catch (Exception)
            {
            }

            if (dispatcher_land == null)
            {
               do_it();
               return;
            }

            try
            {
               // Throw always raises ex again, so the handler runs inside this catch with ex
               // active.
               dispatcher_land();
               // should no longer be here.
            }
            catch (Exception)
            {
               handler();
               return;
            }

            // Reached only if Throw returned without raising, which leaves the wrapper as the last
            // resort.
            do_it();
         }
         catch (Exception)
         {
            if (!handled)
            {
               try
               {
                  handler();
               }
               catch (Exception)
               {
               }
            }
         }
      }

      internal static void AppDomainUnhandledExceptionHandler(object sender,
                                                              UnhandledExceptionEventArgs args)
      {
         // The lambda defers the reporter call so handle_crash can choose the context in which it
         // runs.
         Action doit = () => BugSplat.CrashReporter.AppDomainUnhandledExceptionHandler(sender, args);
         handle_crash(args.ExceptionObject, doit);
      }

      internal static void ApplicationThreadException(object sender,
                                                      ThreadExceptionEventArgs e)
      {
         Action doit = () => BugSplat.CrashReporter.ApplicationThreadException(sender, e);
         handle_crash(e.Exception, doit);
      }

      internal static void TaskSchedulerUnobservedTaskExceptionHandler(Object sender,
                                                                       UnobservedTaskExceptionEventArgs e)
      {
         Action doit = () => BugSplat.CrashReporter.TaskSchedulerUnobservedTaskExceptionHandler(sender, e);
         handle_crash(e.Exception, doit);
      }
   }
}
