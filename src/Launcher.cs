/*
 * Runs a WPF launcher window whose layout, icon and images all come from embedded manifest
 * resources. It shows server reachability by probing two TCP ports, and keeps the game client
 * current through SolbeVikUpdates before starting it. Main either finishes a launcher self-update,
 * runs a headless verification, or shows the window. On load, the status probe and an update pass
 * run together. Play starts the client only after an update pass has set clientReady; otherwise it
 * runs an update that plays afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
 using System.Runtime.InteropServices;
sealed class Launcher {
    const string Server = "203.0.113.10";
    const string Client = "SFrame81ArabicPerformance.exe";
    /// <summary>
    /// The auth port here is also the first port probed by UpdateStatus. Changing one without the
    /// other makes the status report a different port than the one the client uses.
    /// </summary>
    const string Arguments = "/auth_ip:" + Server + " /auth_port:46615 /locale:Windows-1256 /country:ME /allow_double_exec:1 /commercial_shop:1 /cash:1 /winfps:1 /maxfps:120 /ui.duel_wager_enabled:1 /ui.duel_wager_server_ready:1 /ui.native_lion_review:1 /frame_metrics:1";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string path, StringBuilder result, uint capacity);
    /// <summary>
    /// playPlate and readyPlate swap as the Play background to mirror clientReady. clientReady is
    /// cleared at the start of each update pass and set only when the pass succeeds with the client
    /// file present.
    /// </summary>
    readonly Window window; readonly ImageBrush playPlate, readyPlate, progressFill; bool clientReady; bool updating;
    Launcher() {
        // The layout must define every name looked up later. Control<T> casts FindName's result,
        // so a missing name gives null and fails at the first member access.
        using (Stream s = Resource("layout")) window = (Window)XamlReader.Load(s);
        using (Stream s = Resource("launcherIcon")) window.Icon = BitmapFrame.Create (s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        Control<Image>("Artwork").Source = LoadImage("duel");
        Control<Image>("Crest").Source = LoadImage("crest");
        playPlate = new ImageBrush(LoadImage("playPlate")){Stretch=Stretch.Fill};
        readyPlate = new ImageBrush(LoadImage("readyPlate")){Stretch=Stretch.Fill};
        progressFill = new ImageBrush(LoadImage("updateProgress")){Stretch=Stretch.Fill}; progressFill.Freeze();
        Control<Button>("Play").Background=playPlate;
        Control<Border>("UpdatePanel").Background=new ImageBrush(LoadImage("updatePanel")){Stretch=Stretch.Fill};
        ImageBrush toolbar=new ImageBrush(LoadImage("toolbarPlate")){Stretch=Stretch.Fill}; toolbar.Freeze();
        Control<Button>("Discord").Background=toolbar;
        Control<Button>("Discord").Click += (s,e)=>{try{Process.Start("https://game-portal.example/discord.php");}catch(System.ComponentModel.Win32Exception){Feedback("تعذّر فتح المتصفّح.");}};
        Control<Button>("Website").Background=toolbar;
        Control<Button>("Refresh").Background=toolbar;
        Control<Button>("Settings").Background=toolbar;
        // If no successful pass has run yet, the click runs an update with playAfterUpdate set, so
        // a single click both updates and launches.
        Control<Button>("Play").Click += async (s,e)=>{if(clientReady)Play(); else await UpdateClient (true);};
        Control<Button>("NewUpdate").Background=new ImageBrush(LoadImage("updateButton")){Stretch=Stretch.Fill};
        Control<Button>("NewUpdate").Click += async (s,e)=>await UpdateClient (false);
        Control<Button>("Website").Click += (s,e)=>{try{Process.Start("https://game-portal.example/");}catch(System.ComponentModel.Win32Exception){Feedback("تعذّر فتح المتصفّح.");}};
        Control<Button>("Refresh").Click += async (s,e)=>await UpdateStatus();
        Control<Button>("Settings").Click += (s,e)=>OpenSettings();
        // Both operations start together. Each disables its own button, so clicks during this pass
        // are ignored.
        window.Loaded += async (s,e)=>await Task.WhenAll(UpdateStatus(), UpdateClient (false));
    }
    [STAThread] public static int Main(string[] args) {
        try {
            // The second argument must parse as a positive integer. In this mode the window is
            // never constructed.
            if (args.Length == 2 && args[0] == "--finish-launcher-update" && int.TryParse(args[1], out int owner) && owner > 0) {
                SolbeVikUpdates.FinishLauncherUpdate(owner);
                return 0;
            }
            Launcher launcher = new Launcher();
            // Building the launcher without running the application exercises resource loading and
            // XAML parsing. --verify-update additionally checks the given manifest file.
            if (args.Length == 1 && args[0] == "--verify") return 0;
            if (args.Length == 2 && args[0] == "--verify-update") { SolbeVikUpdates.VerifyManifestFile(args[1]); return 0; }
            return new Application().Run(launcher.window);
        } catch (Exception ex) {
            // With no arguments the raw exception message is shown. With any argument other than
            // the self-update flag, failure is reported only through exit code 1.
            if (args.Length == 0) MessageBox.Show(ex.Message, "SOLBEVIK");
            else if (args[0] == "--finish-launcher-update") MessageBox.Show("ما كملش تحديث اللانشر. سكّر نوافذ SOLBEVIK وأعد فتح اللانشر.", "SOLBEVIK");
            return 1;
        }
    }
    static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
    /// <summary>
    /// OnLoad caching reads the whole image before the using block disposes the stream. Freeze lets
    /// the bitmap be shared across threads.
    /// </summary>
    static BitmapImage LoadImage(string name) { using (Stream s=Resource(name)) { BitmapImage i=new BitmapImage(); i.BeginInit(); i.CacheOption=BitmapCacheOption.OnLoad; i.StreamSource=s; i.EndInit(); i.Freeze(); return i; } }
    T Control<T>(string name) where T:FrameworkElement { return (T)window.FindName(name); }
    static async Task<bool> CheckPort(int port) {
        using (TcpClient client=new TcpClient()) {
            try {
                Task connect=client.ConnectAsync(Server,port);
                // A 3000 ms delay races the connect. If the delay wins, the port counts as closed
                // and the pending connect is left to the disposed client.
                if(await Task.WhenAny(connect,Task.Delay(3000))!=connect)return false;
                await connect; return client.Connected;
            } catch (SocketException) { return false; }
        }
    }
    /// <summary>
    /// Refresh's IsEnabled doubles as a re-entry guard. A second call while one runs returns at
    /// once, and finally re-enables the button even if a probe throws.
    /// </summary>
    async Task UpdateStatus() { Button refresh=Control<Button>("Refresh"); if(!refresh.IsEnabled)return; refresh.IsEnabled=false; try {
        TextBlock text=Control<TextBlock>("StatusText"); Ellipse dot=Control<Ellipse>("StatusDot"); text.Text="نتحقّق من السيرفر"; text.Foreground=Brushes.Goldenrod; dot.Fill=Brushes.Goldenrod;
        bool[] result = await Task.WhenAll (CheckPort (46615), CheckPort (46591));
        // The status shows live only if both ports answer. If either fails, it shows an uncertain
        // state in goldenrod.
        bool ok = result[0] && result[1]; text.Text=ok?"السيرفر لايف":"حالة الاتصال غير مؤكّدة"; text.Foreground=ok?Brushes.LightGreen:Brushes.Goldenrod; dot.Fill=text.Foreground;
    } finally { refresh.IsEnabled=true; } }
    void Feedback(string message) { Control<TextBlock>("Feedback").Text = message; }
    async Task UpdateClient (bool playAfterUpdate) {
        // updating blocks overlapping passes. For example, clicking NewUpdate while the load-time
        // pass is running returns without effect.
        if (updating) return; updating = true; Button play = Control<Button> ("Play"); play.IsEnabled=false; string folder=AppDomain.CurrentDomain.BaseDirectory;
        try {
            clientReady=false; play.Background=playPlate; UpdateDisplay("نتحقّق من تحديثات اللعبة…", -1);
            IProgress<Tuple<string,int>> progress=new Progress<Tuple<string,int>>(s=>UpdateDisplay(s.Item1,s.Item2));
            // Apply runs on a worker thread. The Progress object was created on the UI thread, so
            // UpdateDisplay is marshalled back to it.
            string result=await Task.Run(()=>SolbeVikUpdates.Apply(folder,(label,percent)=>progress.Report(Tuple.Create(label,percent))));
            // A null result means the launcher itself is being replaced, so the window closes. Any
            // other string becomes the final status at 100%.
            if (result == null) { UpdateDisplay("تحديث اللانشر · بصدد إعادة الفتح…", -1); window.Close(); return; }
            if (!File.Exists(System.IO.Path.Combine(folder,Client))) { UpdateDisplay("ملف اللعبة ناقص. افتح اللانشر من مجلّد اللعبة.", 0); return; }
            clientReady=true; UpdateDisplay(result,100); play.Background=readyPlate; if (playAfterUpdate) Play();
        } catch (System.Net.WebException) {
            // When the update server is unreachable but the user asked to play and the folder is
            // not flagged for recovery, the existing client is started anyway.
            if(playAfterUpdate && !SolbeVikUpdates.NeedsRecovery(folder)){ Play(); UpdateDisplay("تعذّر التحقّق. استُعملت النسخة الموجودة.",0); }
            else UpdateDisplay("تعذّر الاتصال بخادم التحديثات.",0);
        } catch (Exception) {
            UpdateDisplay("التحديث ما كملش. سكّر نوافذ اللعبة وعاود جرّب.",0);
        } finally { updating = false; play.IsEnabled=true; }
    }
    /// <summary>
    /// A negative percent switches to indeterminate mode with a dash in place of a number, and
    /// Value is clamped to 0.
    /// </summary>
    void UpdateDisplay(string label, int percent) { Control<TextBlock>("UpdateText").Text=label; ProgressBar bar=Control<ProgressBar>("UpdateProgress"); bar.IsIndeterminate=percent<0; bar.Value=Math.Max(0,percent); bar.Foreground=progressFill; Control<TextBlock>("UpdatePercent").Text=percent>=0?percent+"%":"—"; }
    void OpenSettings() {
        string folder=AppDomain.CurrentDomain.BaseDirectory; string config=System.IO.Path.Combine (folder, "RappelzConfig.exe");
        if(!File.Exists(config)){ Feedback("ملف إعدادات اللعبة مفقود من مجلّد SOLBEVIK."); return; }
        // Both the executable and the working folder are passed as short paths, with GetShortPath
        // falling back to the long form on failure.
        try { using (Process p=Process.Start(new ProcessStartInfo(GetShortPath(config)){WorkingDirectory=GetShortPath(folder)})) if(p==null)Feedback("تعذّر فتح إعدادات اللعبة."); } catch(System.ComponentModel.Win32Exception){ Feedback("تعذّر فتح إعدادات اللعبة."); }
    }
    void Play() {
        string folder=AppDomain.CurrentDomain.BaseDirectory; string exe=System.IO.Path.Combine (folder, Client);
        if (!File.Exists (exe)) { Feedback ("ضع اللانشر مع ملفات عميل SOLBEVIK لتشغيل اللعبة."); return; }
        try {
            string executable=GetShortPath(exe); string workingFolder=GetShortPath(folder);
            // The window closes only when Process.Start returns a process object. The using
            // statement disposes only the Process handle, not the game it started.
            using (Process p = Process.Start (new ProcessStartInfo (executable, Arguments) { WorkingDirectory = workingFolder })) if (p == null) Feedback ("تعذّر تشغيل العميل. تأكّد من اكتمال ملفات اللعبة."); else window.Close ();
        } catch (System.ComponentModel.Win32Exception) { Feedback ("تعذّر تشغيل العميل. تأكّد من اكتمال ملفات اللعبة."); }
    }
    static string GetShortPath(string path) {
        StringBuilder result=new StringBuilder(1024);
        uint length=GetShortPathName(path,result,(uint)result.Capacity);
        // A zero return means failure, and a length not below capacity means the buffer was too
        // small. In both cases the original path is returned.
        return length>0 && length<(uint)result.Capacity ? result.ToString() : path;
    }
}
