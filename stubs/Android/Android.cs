// Stand-in for the Android device and its Mono.Android bindings: only the members that the app
// calls. Views are plain objects inflated from Resources/layout, storage is a folder on this
// machine (EXTERNAL_STORAGE, default ./sdcard), and toasts, notifications and started activities
// are printed to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    // Looks resources up by the names that Resource.designer.cs gives their ids.
    static class ResourceFiles
    {
        static readonly XNamespace ns = "http://schemas.android.com/apk/res/android";
        public static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "Resources");

        static Type Kind(string kind) => Assembly.GetExecutingAssembly().GetTypes().Single(t => t.FullName.EndsWith("Resource+" + kind));
        public static string Name(string kind, int id) => Kind(kind).GetFields().Single(f => (int)f.GetValue(null) == id).Name;
        public static int Id(string name) => (int)Kind("Id").GetField(name).GetValue(null);
        public static bool IsId(string name) => Kind("Id").GetField(name) != null;

        public static string Attr(XElement e, string name) => (string)e.Attribute(ns + name);

        public static string Value(string file, string name) =>
            XDocument.Load(Path.Combine(Dir, "values", file)).Root.Elements().Single(e => (string)e.Attribute("name") == name).Value;

        public static XElement Manifest => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;

        public static bool Declared(string permission) =>
            Manifest.Elements("uses-permission").Any(e => Attr(e, "name") == permission);
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;
    using Android.Views;

    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public string Name { get; set; }
    }

    public class Activity : Context
    {
        readonly List<(int Id, View View)> views = new List<(int, View)>();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        bool resumed;

        // Called by the device, as Android's ActivityThread does: a new intent reaches a paused
        // activity, which is resumed after it.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformNewIntent(Intent intent) { if (resumed) { PerformPause(); } OnNewIntent(intent); PerformResume(); }
        public void PerformResume() { resumed = true; OnResume(); }
        public void PerformPause() { resumed = false; OnPause(); }
        public void PerformDestroy() => OnDestroy();

        public void SetContentView(int layoutResId)
        {
            var layout = System.Xml.Linq.XDocument.Load(Path.Combine(ResourceFiles.Dir, "layout", ResourceFiles.Name("Layout", layoutResId) + ".xml"));
            // Only elements with an android:id become views here; Android inflates every element
            // of the layout.
            foreach (var element in layout.Descendants().Where(e => ResourceFiles.Attr(e, "id") != null))
            {
                var view = (View)Activator.CreateInstance(Type.GetType("Android.Widget." + element.Name.LocalName));
                if (view is Android.Widget.TextView text) { text.Text = ResourceFiles.Attr(element, "text") ?? ""; }
                views.Add((ResourceFiles.Id(ResourceFiles.Attr(element, "id").Split('/')[1]), view));
            }
        }

        /// <summary>
        /// Throws when no view has the id, as First does, where Android's FindViewById gives null.
        /// </summary>
        public T FindViewById<T>(int id) where T : View => (T)views.First(v => v.Id == id).View;

        public string Screen() => string.Join("\n", views.Select(v => ResourceFiles.Name("Id", v.Id) + ": " +
            (v.View.Visibility == ViewStates.Gone ? "(gone)" : (v.View as Android.Widget.TextView)?.Text ?? "(visible)")));

        public void StartActivity(Intent intent) => Console.WriteLine("[StartActivity] " + intent);
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel
    {
        /// <summary>
        /// The arguments are dropped, unlike Android, where the channel keeps its id, name and
        /// importance.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
        public string Description { get; set; }
    }

    public class Notification
    {
        public string Title, Text;
    }

    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<int, string> shown = new Dictionary<int, string>();

        /// <summary>
        /// Registers nothing, unlike Android, which creates the channel that notifications are
        /// posted to.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }

        // Prints a notification when it appears or its text changes, not on every repost.
        public void Notify(int id, Notification notification)
        {
            var line = notification.Title + " - " + notification.Text;
            lock (shown)
            {
                if (shown.TryGetValue(id, out var old) && old == line) { return; }
                shown[id] = line;
            }
            Console.WriteLine("[Notification " + id + "] " + line);
        }

        public void Cancel(int id)
        {
            lock (shown) { if (!shown.Remove(id)) { return; } }
            Console.WriteLine("[Notification " + id + " cancelled]");
        }
    }
}
