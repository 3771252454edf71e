// The Resource class that Xamarin.Android's build generates from Resources/, with the ids that
// aapt assigns them (aapt package -m -M Properties/AndroidManifest.xml -S Resources), and only
// the resources that the app uses.
namespace Video2mp3
{
    public partial class Resource
    {
        public partial class Color
        {
            public const int colorPrimary = 0x7f050000;
        }

        public partial class Drawable
        {
            public const int ghost01 = 0x7f020000;
            public const int ghost02 = 0x7f020001;
            public const int ghost03 = 0x7f020002;
            public const int ghost04 = 0x7f020003;
            public const int ghost05 = 0x7f020004;
            public const int micon = 0x7f020005;
        }

        public partial class Id
        {
            public const int LinkInput = 0x7f080000;
            public const int DownloadButton = 0x7f080001;
            public const int LoadingBar = 0x7f080002;
            public const int currentDownload = 0x7f080003;
            public const int queCount = 0x7f080004;
            public const int currentQue = 0x7f080005;
            public const int ShareButton = 0x7f080006;
            public const int saveBtn = 0x7f080007;
        }

        public partial class Layout
        {
            public const int activity_main = 0x7f030000;
        }
    }
}
