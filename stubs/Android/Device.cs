// Stand-in for the phone that runs the app: it launches the main activity and plays the user,
// reading one command a line. Everything runs on one thread, as on Android's main looper.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;

using Android.App;
using Android.Content;

namespace Android
{
    public static class Device
    {
        // The main thread's message queue: the app's work and the continuations of its awaits run
        // on the thread that calls Loop, one at a time, until Queue is completed. What arrives later
        // is dropped, as when the process ends.
        public class Looper : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                try { Queue.Add(() => d(state)); } catch (InvalidOperationException) { }
            }

            public void Loop()
            {
                SetSynchronizationContext(this);
                foreach (var work in Queue.GetConsumingEnumerable())
                {
                    work();
                }
            }
        }

        public static void Main()
        {
            var looper = new Looper();
            var type = Assembly.GetExecutingAssembly().GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)Activator.CreateInstance(type);
            Console.WriteLine(ResourceFiles.Value("strings.xml", type.GetCustomAttribute<ActivityAttribute>().Label.Split('/')[1]));
            Console.WriteLine("Commands: type <view id> <text> | tap <view id> | share <text> | pause | resume | screen | quit");
            looper.Queue.Add(() => { activity.PerformCreate(null); activity.PerformResume(); });
            looper.Queue.Add(() => Console.WriteLine(activity.Screen()));
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    var words = line.Split(' ', 3);
                    looper.Queue.Add(() => Run(activity, words));
                }
                looper.Queue.Add(() => { activity.PerformPause(); activity.PerformDestroy(); looper.Queue.CompleteAdding(); });
            }) { IsBackground = true }.Start();
            looper.Loop();
        }

        static void Run(Activity activity, string[] words)
        {
            switch (words[0])
            {
                case "type" or "tap" when words.Length < 2 || !ResourceFiles.IsId(words[1]): Console.WriteLine("Unknown view"); break;
                case "type": activity.FindViewById<Android.Widget.EditText>(ResourceFiles.Id(words[1])).Text = words.Length > 2 ? words[2] : ""; break;
                case "tap": activity.FindViewById<Android.Views.View>(ResourceFiles.Id(words[1])).PerformClick(); break;
                case "share": activity.PerformNewIntent(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraText, string.Join(" ", words.Skip(1)))); break;
                case "pause": activity.PerformPause(); break;
                case "resume": activity.PerformResume(); break;
                case "screen": Console.WriteLine(activity.Screen()); break;
                default: Console.WriteLine("Unknown command"); break;
            }
        }
    }
}
