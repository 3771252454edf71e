// Stand-in for Mono.Android's Android.Content, Android.Net, Android.OS and Android.Views bindings:
// the context with the device's storage and services, intents, and the members that the app
// calls. Storage is a folder on this machine: EXTERNAL_STORAGE, default ./sdcard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Content
{
    using Android.OS;

    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        static readonly Android.App.NotificationManager notificationManager = new Android.App.NotificationManager();

        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();

        /// <summary>
        /// Ignores type and does not create the folder; Android returns the type's subfolder when
        /// type is not null and creates it.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type) =>
            new Java.IO.File(System.IO.Path.Combine(Android.OS.Environment.Root, "Android", "data", (string)ResourceFiles.Manifest.Attribute("package"), "files"));

        /// <summary>
        /// Any name but NotificationService gives null here, where Android returns its other
        /// services.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == NotificationService ? notificationManager : null;

        /// <summary>
        /// Parses the hex text as is, so #RRGGBB gives alpha 0, while Android treats it as opaque.
        /// </summary>
        public int GetColor(int id) => Convert.ToInt32(ResourceFiles.Value("colors.xml", ResourceFiles.Name("Color", id)).TrimStart('#'), 16);
    }

    public class Intent
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraText = "android.intent.extra.TEXT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        string action, type;
        Android.Net.Uri data;
        ActivityFlags flags;

        public Intent() { }
        public Intent(string action) { this.action = action; }

        public Intent SetAction(string action) { this.action = action; return this; }
        public Intent SetType(string type) { this.type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { this.flags |= flags; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { this.data = data; this.type = type; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, IParcelable value) { extras[name] = value; return this; }
        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value as string : null;

        public override string ToString() => action + " type=" + type + (flags == 0 ? "" : " flags=" + flags) + (data == null ? "" : " data=" + data) +
            string.Concat(extras.Select(e => " " + e.Key + "=" + (e.Value is IEnumerable<IParcelable> list ? "[" + string.Join(", ", list) + "]" : e.Value)));
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string Label { get; set; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop }
    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public class Resources { }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }
}

namespace Android.OS
{
    public interface IParcelable { }

    public class Bundle { }

    public enum BuildVersionCodes { O = 26, Q = 29 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at Q (29), where Android reports the device's own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }

    public static class Environment
    {
        public static readonly string DirectoryMusic = "Music";
        internal static string Root => System.IO.Path.GetFullPath(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? "sdcard");

        /// <summary>
        /// Creates the folder, which Android's call does not do.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Root, type)).FullName);
    }

    public static class Process
    {
        public static int MyPid() => System.Environment.ProcessId;
        /// <summary>
        /// Ends this process with code 1 whatever pid is; Android kills the process with that pid.
        /// </summary>
        public static void KillProcess(int pid) => System.Environment.Exit(1);
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Gone = 8 }

    public class View : Java.Lang.Object
    {
        public ViewStates Visibility { get; set; }
        public event EventHandler Click;
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}

namespace Android.Widget
{
    using Android.Content;

    public class TextView : Android.Views.View
    {
        public string Text { get; set; }
    }

    public class EditText : TextView { }
    public class Button : TextView { }
    public class ProgressBar : Android.Views.View { }

    public enum ToastLength { Short, Long }

    public class Toast
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Console.WriteLine("[Toast] " + text);
    }
}

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        public byte[] Data;
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Keeps the PNG file's raw bytes and ignores res; Android decodes the image into pixels.
        /// </summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id) => new Bitmap
        {
            Data = System.IO.File.ReadAllBytes(System.IO.Path.Combine(Android.ResourceFiles.Dir, "drawable", Android.ResourceFiles.Name("Drawable", id) + ".png"))
        };
    }
}

namespace Java.Lang
{
    public class Object { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = path; }
        public string AbsolutePath { get; }
        public override string ToString() => AbsolutePath;
    }
}
