/*
 * Keeps one ongoing notification, with id 0 on channel "0", whose large icon is animated by a
 * background task. Build must run before UpdateText or Enable, since both use the builder it
 * creates. Enable starts the animation loop. Disable stops it by clearing isActive, which the loop
 * checks after every frame. The builder and the flag are shared between the UI thread and that
 * task.
 */
using Android.App;
using Android.Content;
using Android.Graphics;

using AndroidX.Core.App;

using System.Threading.Tasks;

namespace Video2mp3
{
    static class NotifyLoad
    {
        static NotificationCompat.Builder notbuilder;
        static NotificationManager notmanager;
        /// <summary>
        /// True while the animation task is running; it guards both Build and Enable.
        /// </summary>
        static bool isActive = false;

        /// <summary>
        /// Changes only the builder, so the new text appears when the animation loop posts its next
        /// frame.
        /// </summary>
        public static void UpdateText(string title, string text)
        {
            notbuilder.SetContentText(text);
            notbuilder.SetContentTitle(title);
        }

        public static void Build(string title, string text)
        {
            // While the animation is active, the running loop keeps using the builder it already
            // has.
            if (isActive) { return; }
            notbuilder = new NotificationCompat.Builder(Application.Context, "0");
            notbuilder.SetSmallIcon(Resource.Drawable.micon);
            notbuilder.SetColor(Application.Context.GetColor(Resource.Color.colorPrimary));
            notbuilder.SetContentText(text);
            notbuilder.SetContentTitle(title);
            notbuilder.SetLargeIcon(BitmapFactory.DecodeResource(Application.Context.Resources, Resource.Drawable.ghost01));
            notbuilder.SetOngoing(true);
            notmanager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
        }

        public static void Disable()
        {
            // Cancelling here removes the notification at once, without waiting for the loop's
            // next check.
            if (!isActive) { return; }
            notmanager.Cancel(0);
            isActive = false;
        }

        public static void Enable()
        {
            notmanager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
            // Cycles through five ghost icons, one frame every 200 ms (about one second per
            // cycle), and reposts notification 0 on each frame.
            Task task = new Task(() =>
            {
                while (isActive)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        int id;

                        switch (i)
                        {
                            case 0:
                                id = Resource.Drawable.ghost01;
                                break;

                            case 1:
                                id = Resource.Drawable.ghost02;
                                break;

                            case 2:
                                id = Resource.Drawable.ghost03;
                                break;

                            case 3:
                                id = Resource.Drawable.ghost04;
                                break;

                            default:
                                id = Resource.Drawable.ghost05;
                                break;
                        }

                        notbuilder.SetLargeIcon(BitmapFactory.DecodeResource(Application.Context.Resources, id));
                        notmanager.Notify(0, notbuilder.Build());
                        System.Threading.Thread.Sleep(200);

                        // The loop may post one more frame after Disable has cancelled, so it
                        // cancels again once it sees the flag cleared.
                        if (!isActive)
                        {
                            notmanager.Cancel(0);
                            break;
                        }
                    }
                }
            });
            // isActive is set before Start, so the task body on the thread pool always sees true.
            if (!isActive) { isActive = true; task.Start(); }
        }
    }
}
