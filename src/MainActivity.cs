/*
 * Runs a one-screen activity that queues video links, either typed in or shared from other apps,
 * and downloads them one at a time into an app-specific folder. From there the user can share the
 * files or move them to the public Music directory. The queue lives in Preferences under numbered
 * keys and is accessed only through SetLinks and GetLinks, so every reader fetches a fresh copy
 * instead of keeping a list. A "downloadIsRunning" flag, also in Preferences, stops AddVideoToQue,
 * OnNewIntent and OnResume from starting a second Download loop. Download works through the queue
 * head by head and drives NotifyLoad for a progress notification, while UpdateUI relabels the
 * buttons with the folder's file count.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using VideoLibrary;

using Xamarin.Essentials;

using Permission = Android.Content.PM.Permission;

namespace Video2mp3
{
    /// <summary>
    /// SingleTop means a share sent while this activity is on top arrives in OnNewIntent rather
    /// than creating a new instance. The intent filter accepts plain-text ActionSend intents, which
    /// is how other apps hand over a link.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme", Icon = "@drawable/micon", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, Name = "com.example.Video2mp3.MainActivity")]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, Label = "Download als mp3", Categories = new[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "text/plain")]
    public class MainActivity : Activity
    {
        // Counts calls to Db, which folds the value into its state snapshot.
        int debugCount = 0;

        #region Start/Resume/...

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Xamarin.Essentials must be initialised before the Permissions calls in
            // GainPermissions and the Preferences calls in SetLinks.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.activity_main);

            // GainPermissions is async void, so OnCreate keeps running while the permission
            // dialogs are still pending.
            GainPermissions();
            CreateNotificationChannel();
            // Nothing has been built at this point, so Disable returns at its isActive check.
            NotifyLoad.Disable();
            // Clears any queue left in Preferences so a fresh activity starts empty.
            SetLinks(new List<string>());

            var linkInput = FindViewById<EditText>(Resource.Id.LinkInput);
            var downloadBtn = FindViewById<Button>(Resource.Id.DownloadButton);
            var shareBtn = FindViewById<Button>(Resource.Id.ShareButton);
            var saveBtn = FindViewById<Button>(Resource.Id.saveBtn);
            var loadingBar = FindViewById<ProgressBar>(Resource.Id.LoadingBar);

            // Shares every file in the app folder: no files shows a toast, one file uses
            // ActionSend, two or more use ActionSendMultiple. The files go out as FileProvider
            // content URIs that the receiving app is granted to read.
            shareBtn.Click += (sender, e) =>
            {
                // Creating the folder first keeps Directory.GetFiles from throwing
                // DirectoryNotFoundException when nothing has been downloaded yet.
                var myFolder = GetExternalFilesDir(null).ToString() + "/Video2mp3";

                if (!Directory.Exists(myFolder))
                {
                    Directory.CreateDirectory(myFolder);
                }

                var music = GetExternalFilesDir(null).ToString() + "/Video2mp3/";
                var filePaths = Directory.GetFiles(music);

                if (filePaths.Length == 0)
                {
                    Toast.MakeText(this, "Nichts herunter geladen", ToastLength.Short).Show();
                    return;
                }

                if (filePaths.Length == 1)
                {
                    var intent = new Intent();
                    intent.SetAction(Intent.ActionSend);
                    var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(this, "com.example.Video2mp3.fileprovider", new Java.IO.File(filePaths[0]));
                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    intent.PutExtra(Intent.ExtraStream, uri);
                    intent.SetDataAndType(uri, "audio/*");
                    StartActivity(intent);
                    return;
                }

                if (filePaths.Length >= 2)
                {
                    var intent = new Intent();
                    intent.SetAction(Intent.ActionSendMultiple);
                    intent.SetType("audio/*");
                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                    List<IParcelable> songUris = new List<IParcelable>();
                    foreach (var filePath in filePaths)
                    {
                        var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(this, "com.example.Video2mp3.fileprovider", new Java.IO.File(filePath));
                        songUris.Add(uri);
                    }

                    intent.PutParcelableArrayListExtra(Intent.ExtraStream, songUris);
                    StartActivity(intent);
                    return;
                }
            };

            // Moves every downloaded file into the public Music directory and empties the app
            // folder.
            saveBtn.Click += (sender, e) =>
            {
                var myFolder = GetExternalFilesDir(null).ToString() + "/Video2mp3";

                if (!Directory.Exists(myFolder))
                {
                    Directory.CreateDirectory(myFolder);
                }

                var music = GetExternalFilesDir(null).ToString() + "/Video2mp3/";
                var filePaths = Directory.GetFiles(music);

                if (filePaths.Length == 0)
                {
                    Toast.MakeText(this, "Nichts herunter geladen", ToastLength.Short).Show();
                    return;
                }

                foreach (var item in filePaths)
                {
                    // Keeps only the part of the path after "/Video2mp3" and appends it to the
                    // Music path, for example ".../files/Video2mp3/Song.mp3" becomes
                    // "<Music>/Song.mp3".
                    var path = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryMusic).AbsolutePath + item.Split("/Video2mp3")[1];

                    // When a file with that name already exists in Music, nothing is copied, yet
                    // the source is still deleted on the next step.
                    if (!File.Exists(path))
                    {
                        File.Copy(item, path);
                    }

                    File.Delete(item);
                }

                Toast.MakeText(this, "Gespeichert unter " + Android.OS.Environment.DirectoryMusic + "!", ToastLength.Long).Show();
                UpdateUI();
            };

            // The bar stays hidden until Download sets it visible.
            loadingBar.Visibility = ViewStates.Gone;
            downloadBtn.Click += async (sender, e) =>
            {
                AddVideoToQue(linkInput.Text);
            };
        }

        private void CreateNotificationChannel()
        {
            // Notification channels exist only from Android O on, so older versions skip this
            // step.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }

            var channelName = "Video2mp3";
            var channelDescription = "Download Benachrichtigung";
            // The id "0" must match the channel id that NotifyLoad.Build passes to its builder.
            var channel = new NotificationChannel("0", channelName, Android.App.NotificationImportance.Default)
            {
                Description = channelDescription
            };

            var notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        // Relabels the save and share buttons with the number of files currently in the app
        // folder.
        private void UpdateUI()
        {
            var ShareButton = FindViewById<Button>(Resource.Id.ShareButton);
            var saveBtn = FindViewById<Button>(Resource.Id.saveBtn);
            var myFolder = GetExternalFilesDir(null).ToString() + "/Video2mp3";

            // The folder is created by AfterPermissions or the button handlers, so the labels stay
            // unchanged until one of them has run.
            if (!Directory.Exists(myFolder))
            {
                return;
            }

            // The labels are updated only when read permission is granted.
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted && Directory.GetFiles(myFolder).Length >= 0)
            {

                saveBtn.Text = Directory.GetFiles(myFolder).Length + " Song(s) Speichern (" + Android.OS.Environment.DirectoryMusic + " Ordner)";
                ShareButton.Text = Directory.GetFiles(myFolder).Length + " Song(s) Teilen";
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // The shared text, normally the link itself, arrives in ExtraText; a null value is
            // rejected by AddVideoToQue.
            var url = intent.GetStringExtra(Intent.ExtraText);

            AddVideoToQue(url);
        }

        // Runs after all permissions are granted and deletes every file left in the app folder, so
        // each launch starts without earlier unsaved downloads.
        private async void AfterPermissions()
        {
            var myFolder = GetExternalFilesDir(null).ToString() + "/Video2mp3";
            if (!Directory.Exists(myFolder))
            {
                Directory.CreateDirectory(myFolder);
            }

            var status = await Permissions.RequestAsync<Permissions.StorageWrite>();
            if (status == PermissionStatus.Granted)
            {
                foreach (var item in Directory.GetFiles(myFolder))
                {
                    File.Delete(item);
                }
                UpdateUI();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Resets the running flag and the queue so a later activity instance neither waits on
            // a loop that no longer exists nor resumes old links.
            Preferences.Set("downloadIsRunning", false);
            SetLinks(new List<string>());
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (GetLinks().Count == 0)
            {
                Preferences.Set("downloadIsRunning", false);
            }
            else
            {
                // With the flag set, Download gets past its guard only if the current-download
                // label still shows the idle text, so an existing loop is not doubled.
                Preferences.Set("downloadIsRunning", true);
                Download();
            }
            UpdateUI();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // The flag is cleared only with an empty queue: while links remain, the async loop is
            // still running, and a link shared before OnResume must not start a second one.
            if (GetLinks().Count == 0)
            {
                Preferences.Set("downloadIsRunning", false);
            }
            UpdateUI();
        }
        #endregion

        #region Download

        // Processes the queue head by head until it is empty. A call made while a loop is already
        // running only refreshes the labels and the notification, then returns at the guard.
        private async void Download()
        {
            var loadingBar = FindViewById<ProgressBar>(Resource.Id.LoadingBar);
            var currentDownload = FindViewById<TextView>(Resource.Id.currentDownload);
            var queCount = FindViewById<TextView>(Resource.Id.queCount);
            var currentQue = FindViewById<TextView>(Resource.Id.currentQue);

            currentQue.Text = UpdateQue();
            queCount.Text = UpdateQueCount();
            // Build must come before UpdateText, which uses the builder; while the animation is
            // running, Build keeps the existing notification.
            NotifyLoad.Build("Auf Download Warten", "...");
            NotifyLoad.UpdateText(currentDownload.Text, (GetLinks().Count - 1).ToString() + " weitere verbleibend");

            // The idle label text serves as a second signal that no loop is active, so a stale
            // flag does not block a new start.
            if (Preferences.Get("downloadIsRunning", false) && currentDownload.Text != "Kein Video in der Warteschlange")
            {
                return;
            }

            Preferences.Set("downloadIsRunning", true);
            loadingBar.Visibility = ViewStates.Visible;


            do
            {
                // The list is read again on every pass because links may be appended while the
                // previous await was pending.
                var queLinks = GetLinks();
                queCount.Text = UpdateQueCount();
                currentQue.Text = UpdateQue();
                NotifyLoad.Enable();
                NotifyLoad.UpdateText(queLinks[0], (GetLinks().Count - 1).ToString() + " weitere verbleibend");
                UpdateUI();
                currentDownload.Text = queLinks[0];

                var youTube = YouTube.Default;

                try
                {
                    var video = await youTube.GetVideoAsync(queLinks[0]);
                    // The last four characters of FullName are replaced with ".mp3", so "Song.mp4"
                    // becomes "Song.mp3".
                    currentDownload.Text = video.FullName.Remove(video.FullName.Length - 4) + ".mp3";
                    NotifyLoad.UpdateText(currentDownload.Text, (GetLinks().Count - 1).ToString() + " weitere verbleibend");

                    var myFolder = GetExternalFilesDir(null).ToString() + "/Video2mp3";

                    if (!Directory.Exists(myFolder))
                    {
                        Directory.CreateDirectory(myFolder);
                    }

                    var path = myFolder + "/" + video.FullName.Remove(video.FullName.Length - 4) + ".mp3";
                    var content = await video.GetBytesAsync();
                    // The bytes from GetBytesAsync are written unchanged under the .mp3 name, and
                    // an existing file at that path is overwritten.
                    File.WriteAllBytes(path, content);
                }
                catch (Exception)
                {
                    // The network state decides the message: when online, the failure is blamed on
                    // the link. In both cases the link is still dropped below.
                    if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        Toast.MakeText(this, "”" + queLinks[0] + "” ist keine gültige Video URL!", ToastLength.Short).Show();
                    }
                    else
                    {
                        Toast.MakeText(this, "Prüfe deine Internetverbindung!", ToastLength.Short).Show();
                    }
                }

                // The queue is read again before the head is removed, so links added during the
                // download are kept when the list is written back.
                queLinks = GetLinks();
                if (queLinks.Count > 0)
                {
                    queLinks.Remove(queLinks[0]);
                }
                SetLinks(queLinks);

                UpdateUI();

            } while (GetLinks().Count >= 1);

            NotifyLoad.Disable();
            Toast.MakeText(this, "Video(s) heruntergeladen!", ToastLength.Long).Show();
            queCount.Text = UpdateQueCount();
            currentQue.Text = UpdateQue();
            currentDownload.Text = "Kein Video in der Warteschlange";
            loadingBar.Visibility = ViewStates.Gone;
            Preferences.Set("downloadIsRunning", false);
        }


        // Shows how many links wait behind the one in progress: 3 queued links give "(2)", and an
        // empty queue gives "(0)".
        private string UpdateQueCount()
        {
            var listCount = GetLinks().Count == 0 ? 0 : GetLinks().Count - 1;
            return "Warteschlange (" + listCount.ToString() + "):";
        }

        // Lists the waiting links, numbered from 1 and leaving out the head. For example, [a, b,
        // c] gives "1. b\n2. c\n".
        private string UpdateQue()
        {
            if (GetLinks().Count <= 1)
            {
                return "";
            }
            // Index 0 stays null, and string.Join renders null as empty, so the head does not
            // appear.
            var urlArr = new string[GetLinks().Count];
            for (int i = 1; i < GetLinks().Count; i++)
            {
                urlArr[i] = i + ". " + GetLinks()[i] + "\n";

            }
            return string.Join("", urlArr);
        }

        private void AddVideoToQue(string url)
        {
            // A link is queued only with internet access and non-empty text; Download then starts
            // the loop or, if one is running, just refreshes the display.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet && !string.IsNullOrEmpty(url) && url != "")
            {
                var list = GetLinks();

                list.Add(url);

                SetLinks(list);

                Toast.MakeText(this, "In Warteschlange hinzugefügt!", ToastLength.Short).Show();

                var linkInput = FindViewById<EditText>(Resource.Id.LinkInput);
                linkInput.Text = "";

                UpdateUI();
                Download();
            }
            else
            {
                // Empty input gets a prompt, while a missing connection falls through to the
                // generic error message.
                if (string.IsNullOrEmpty(url) || url == "")
                {
                    Toast.MakeText(this, "Bitte gib einen Link ein!", ToastLength.Short).Show();
                    return;
                }

                Toast.MakeText(this, "Ein Fehler ist aufgetreten.", ToastLength.Short).Show();
            }
        }

        #endregion

        #region ExtraStuffThatHasToBeThere
        // Checks, requests and re-checks each permission in turn: storage write, storage read,
        // then network state. If any stays denied, the process is killed, so AfterPermissions runs
        // only after all three are granted.
        private async void GainPermissions()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (status != PermissionStatus.Granted) { status = await Permissions.RequestAsync<Permissions.StorageWrite>(); }

            status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (status != PermissionStatus.Granted) { Android.OS.Process.KillProcess(Android.OS.Process.MyPid()); }

            status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            if (status != PermissionStatus.Granted) { status = await Permissions.RequestAsync<Permissions.StorageRead>(); }

            status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            if (status != PermissionStatus.Granted) { Android.OS.Process.KillProcess(Android.OS.Process.MyPid()); }

            status = await Permissions.CheckStatusAsync<Permissions.NetworkState>();
            if (status != PermissionStatus.Granted) { status = await Permissions.RequestAsync<Permissions.NetworkState>(); }

            status = await Permissions.CheckStatusAsync<Permissions.NetworkState>();
            if (status != PermissionStatus.Granted) { Android.OS.Process.KillProcess(Android.OS.Process.MyPid()); }
            AfterPermissions();
        }


        // Passing results to Xamarin.Essentials is what lets the awaited Permissions.RequestAsync
        // calls finish.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        #endregion

        #region Utilities

        // Stores the queue in Preferences keys "LINKN0" to "LINKN99". All 100 slots are removed
        // first so a shorter list leaves no stale entries.
        private void SetLinks(List<string> list)
        {
            var count = 100;
            for (int i = 0; i < count; i++)
            {
                Preferences.Remove("LINKN" + i.ToString());
            }

            for (int i = 0; i < list.Count; i++)
            {
                Preferences.Set("LINKN" + i.ToString(), list[i]);
            }
        }

        // Rebuilds the queue from the 100 numbered slots, dropping missing or empty values, so
        // only the first 100 entries are ever returned.
        private List<string> GetLinks()
        {
            var list = new List<string>();
            var count = 100;

            for (int i = 0; i < count; i++)
            {
                list.Add(Preferences.Get("LINKN" + i.ToString(), null));
            }

            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrEmpty(list[i]))
                {
                    list.RemoveAt(i);
                }
            }

            return list;
        }

        // Builds a text snapshot of the labels, the running flag and the queue length.
        private void Db()
        {
            var currentDownload = FindViewById<TextView>(Resource.Id.currentDownload);
            var queCount = FindViewById<TextView>(Resource.Id.queCount);
            var currentQue = FindViewById<TextView>(Resource.Id.currentQue);
            debugCount++;
            var log = "\n" + "currDow: " + currentDownload.Text + "\ncurrQue: " + currentQue.Text + "\nqueCount: " + queCount.Text + "\nIsDownloading: " + Preferences.Get("downloadIsRunning", false) + "\n" + "ListLenght:" + GetLinks().Count + "\n" + "DEBUG.NR.:" + debugCount;
        }

        #endregion
    }
}
