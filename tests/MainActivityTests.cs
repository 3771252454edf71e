using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Views;
using Android.Widget;

using Xamarin.Essentials;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Video2mp3.Tests
{
    // Drives MainActivity on the device's looper thread as the stand-in phone does; downloads come
    // from a local server that holds each answer until the test releases the gate.
    public class MainActivityTests : IDisposable
    {
        /// <summary>
        /// Receives every line the stubs print, which Wait and the assertions search.
        /// </summary>
        readonly StringWriter console = new StringWriter();
        /// <summary>
        /// A new temporary folder per test, handed to the stubs through EXTERNAL_STORAGE in the
        /// constructor, so no test sees another's files.
        /// </summary>
        readonly string storage = Directory.CreateTempSubdirectory().FullName;
        readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Starts at zero: each Release lets exactly one held server answer through.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(0);
        readonly Android.Device.Looper looper = new Android.Device.Looper();
        readonly MainActivity activity = new MainActivity();
        readonly string url;
        /// <summary>
        /// Requests accepted so far, raised with Interlocked because Serve counts on other threads
        /// while a test reads it.
        /// </summary>
        int requests;

        public MainActivityTests()
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", storage);
            // Binding port 0 makes the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(Serve);
            // Must start before the first Ui call, since Ui blocks until the looper thread runs
            // the posted work.
            new Thread(looper.Loop) { IsBackground = true }.Start();
            Directory.CreateDirectory(Folder);
            // A stale mp3 in the app folder, which StartEmptiesTheAppFolderAndShowsZeroSongs
            // expects start-up to remove.
            File.WriteAllText(Path.Combine(Folder, "left from last run.mp3"), "old");
            Ui(() => { activity.PerformCreate(null); activity.PerformResume(); });
        }

        /// <summary>
        /// The files folder that the stub's GetExternalFilesDir derives from the manifest package,
        /// plus the app's Video2mp3 subfolder.
        /// </summary>
        string Folder => Path.Combine(storage, "Android", "data", "com.example.Video2mp3", "files", "Video2mp3");
        string Music => Path.Combine(storage, "Music");

        /// <summary>
        /// Counts each request as soon as it arrives, then answers it on its own task after the
        /// gate opens; paths starting with /missing get 404, the rest 200 with body "video bytes of
        /// " plus the path, e.g. /clip.mp4 gives "video bytes of /clip.mp4".
        /// </summary>
        async Task Serve()
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                Interlocked.Increment(ref requests);
                _ = Task.Run(async () =>
                {
                    await gate.WaitAsync();
                    var name = context.Request.Url.AbsolutePath;
                    context.Response.StatusCode = name.StartsWith("/missing") ? 404 : 200;
                    context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes("video bytes of " + name));
                    context.Response.Close();
                });
            }
        }

        /// <summary>
        /// Wraps the work in an unstarted task, posts it to the looper, runs it there with
        /// RunSynchronously and blocks on Result, which also rethrows the work's exception on the
        /// test thread.
        /// </summary>
        T Ui<T>(Func<T> work)
        {
            var task = new Task<T>(work);
            looper.Post(_ => task.RunSynchronously(), null);
            return task.Result;
        }

        void Ui(Action work) => Ui(() => { work(); return 0; });
        string Text(int id) => Ui(() => activity.FindViewById<TextView>(id).Text);
        void Tap(int id) => Ui(() => activity.FindViewById<View>(id).PerformClick());
        void Share(string link) => Ui(() => activity.PerformNewIntent(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraText, link)));

        /// <summary>
        /// Enters the link and taps download, as the user would; an empty link exercises the
        /// refusal toast.
        /// </summary>
        void Type(string link)
        {
            Ui(() => activity.FindViewById<EditText>(Resource.Id.LinkInput).Text = link);
            Tap(Resource.Id.DownloadButton);
        }

        // The captured console, read under the lock that Console.SetOut's writer takes.
        string Output
        {
            get { lock (Console.Out) { return console.ToString(); } }
        }

        /// <summary>
        /// Polls every 50 ms for up to about 10 seconds, then fails with the captured output if the
        /// text never appeared.
        /// </summary>
        void Wait(string text)
        {
            for (int i = 0; i < 200 && !Output.Contains(text); i++) { Thread.Sleep(50); }
            Assert.Contains(text, Output);
        }

        [Fact]
        public void StartEmptiesTheAppFolderAndShowsZeroSongs()
        {
            Assert.Empty(Directory.GetFiles(Folder));
            Assert.Equal("0 Song(s) Teilen", Text(Resource.Id.ShareButton));
            Assert.Equal("0 Song(s) Speichern (Music Ordner)", Text(Resource.Id.saveBtn));
            Assert.Equal(ViewStates.Gone, Ui(() => activity.FindViewById<ProgressBar>(Resource.Id.LoadingBar).Visibility));
        }

        [Fact]
        public void QueuedLinksDownloadAsMp3InOrder()
        {
            // The first link starts downloading at once and is held at the gate, so the two shared
            // links stay queued and the queue shows 2.
            Type(url + "clip.mp4");
            Share(url + "missing.mp4");
            Share(url + "Second%20Song.mp4");
            Assert.Equal("Warteschlange (2):", Text(Resource.Id.queCount));
            Assert.Equal("1. " + url + "missing.mp4\n2. " + url + "Second%20Song.mp4\n", Text(Resource.Id.currentQue));
            Wait("[Notification 0] " + url + "clip.mp4");
            // One release for each of the three held answers.
            gate.Release(3);
            Wait("Video(s) heruntergeladen!");
            Assert.Contains("”" + url + "missing.mp4” ist keine gültige Video URL!", Output);
            Assert.Equal("video bytes of /clip.mp4", File.ReadAllText(Path.Combine(Folder, "clip.mp3")));
            // The saved file name is the URL's last segment unescaped, with .mp4 replaced by .mp3.
            Assert.Equal("video bytes of /Second%20Song.mp4", File.ReadAllText(Path.Combine(Folder, "Second Song.mp3")));
            Assert.Equal("Kein Video in der Warteschlange", Text(Resource.Id.currentDownload));
            Assert.Equal("2 Song(s) Teilen", Text(Resource.Id.ShareButton));
            // The progress notification must be cancelled after it was shown.
            Assert.True(Output.LastIndexOf("[Notification 0 cancelled]") > Output.IndexOf("[Notification 0] " + url));
        }

        [Fact]
        public void LinksAreRefusedWhenEmptyOrOffline()
        {
            Type("");
            Wait("[Toast] Bitte gib einen Link ein!");
            Connectivity.NetworkAccess = NetworkAccess.None;
            Type(url + "clip.mp4");
            Wait("[Toast] Ein Fehler ist aufgetreten.");
            Assert.Equal("Kein Video in der Warteschlange", Text(Resource.Id.currentDownload));
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            // This request is held at the gate while the network goes offline, so its failure must
            // give the connection toast.
            Type(url + "missing.mp4");
            Connectivity.NetworkAccess = NetworkAccess.None;
            gate.Release();
            Wait("[Toast] Prüfe deine Internetverbindung!");
        }

        [Fact]
        public void ShareSendsOneSongOrSeveral()
        {
            Tap(Resource.Id.ShareButton);
            Wait("[Toast] Nichts herunter geladen");
            File.WriteAllText(Path.Combine(Folder, "a song.mp3"), "a");
            var first = "content://com.example.Video2mp3.fileprovider/Video2mp3/a%20song.mp3";
            Tap(Resource.Id.ShareButton);
            // A single song goes out as SEND with its content URI as both data and stream; the
            // space in the name is escaped as %20.
            Wait("[StartActivity] android.intent.action.SEND type=audio/* flags=GrantReadUriPermission data=" + first + " android.intent.extra.STREAM=" + first);
            File.WriteAllText(Path.Combine(Folder, "b.mp3"), "b");
            Tap(Resource.Id.ShareButton);
            Wait("[StartActivity] android.intent.action.SEND_MULTIPLE type=audio/* flags=GrantReadUriPermission android.intent.extra.STREAM=[");
            // The order of the URIs in the list is not fixed, so each one is only checked to be in
            // the last SEND_MULTIPLE line.
            var sent = Output.Split('\n').Last(line => line.Contains("SEND_MULTIPLE"));
            Assert.Contains(first, sent);
            Assert.Contains("content://com.example.Video2mp3.fileprovider/Video2mp3/b.mp3", sent);
        }

        [Fact]
        public void SaveMovesSongsToMusicAndKeepsOnesAlreadyThere()
        {
            File.WriteAllText(Path.Combine(Folder, "new.mp3"), "new");
            File.WriteAllText(Path.Combine(Folder, "kept.mp3"), "second copy");
            Directory.CreateDirectory(Music);
            File.WriteAllText(Path.Combine(Music, "kept.mp3"), "first copy");
            Tap(Resource.Id.saveBtn);
            Wait("[Toast] Gespeichert unter Music!");
            Assert.Empty(Directory.GetFiles(Folder));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Music, "new.mp3")));
            // A file already in Music keeps its content, and the app folder is emptied anyway.
            Assert.Equal("first copy", File.ReadAllText(Path.Combine(Music, "kept.mp3")));
            Assert.Equal("0 Song(s) Speichern (Music Ordner)", Text(Resource.Id.saveBtn));
        }

        [Fact]
        public void PauseResumeOrShareDuringADownloadFetchItOnce()
        {
            Type(url + "clip.mp4");
            // Waits up to 10 seconds for the first download's request to reach the server.
            SpinWait.SpinUntil(() => requests == 1, 10000);
            Ui(() => { activity.PerformPause(); activity.PerformResume(); });
            Share(url + "song.mp4");
            // Gives a repeated request half a second to show up; the count must stay 1.
            SpinWait.SpinUntil(() => requests > 1, 500);
            Assert.Equal(1, requests);
            gate.Release(2);
            Wait("Video(s) heruntergeladen!");
            Assert.Equal(new[] { "clip.mp3", "song.mp3" }, Directory.GetFiles(Folder).Select(Path.GetFileName).Order());
        }

        public void Dispose()
        {
            // NetworkAccess is static and outlives the test, so it is put back before the next
            // one.
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            Ui(() => { activity.PerformPause(); activity.PerformDestroy(); });
            // Ends Loop after the posted pause and destroy have run.
            looper.Queue.CompleteAdding();
            server.Stop();
            Directory.Delete(storage, true);
        }
    }
}
