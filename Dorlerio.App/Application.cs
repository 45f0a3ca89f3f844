/*
 * Starts the program and picks a mode from the command line: a timed benchmark, a live-check run,
 * a one-shot import into a store, a screenshot run, or the normal window over the data folder
 * beside the executable. The same file draws movement badges as white vector glyphs on a tinted
 * rounded square, and builds the label chips for feedback scenes. The benchmark drives a
 * TrainingPage from a background thread with made-up timed frames, passes each engine update back
 * to the UI thread, and writes frame, latency and CPU figures plus a PNG snapshot. Display
 * preferences come from the file-backed defaults in data/display.json unless a trainee's own
 * preferences have been put in effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Dorlerio.App
{
    internal static class App
    {
        // The assembly's informational version without a "+commit" suffix, e.g. 1.10.0.
        public static readonly string InfoVersion = typeof(App).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>().First().InformationalVersion.Split('+')[0];

        /// <summary>
        /// Appends a timestamped line to crash.log beside the executable. I/O and access-denied
        /// failures are swallowed, so a locked or read-only folder does not break the caller.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log"),
                    DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
            }catch (System.IO.IOException){}
            catch (System.UnauthorizedAccessException){}
        }

        [STAThread] static int Main(string[] args)
        {
        // With OnMainWindowClose, closing the window given to Run ends Run. The benchmark relies
        // on this to exit after writing its report.
        var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose};
        var crashLog=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"crash.log");
        // Both handlers only record the exception with a timestamp. They never mark it handled, so
        // the usual crash behaviour still follows.
        app.DispatcherUnhandledException+=(s,e)=>System.IO.File.AppendAllText(crashLog,DateTime.Now.ToString("o")+" "+e.Exception+Environment.NewLine);
        AppDomain.CurrentDomain.UnhandledException+=(s,e)=>System.IO.File.AppendAllText(crashLog,DateTime.Now.ToString("o")+" "+e.ExceptionObject+Environment.NewLine);
        Ui.LoadTheme(app);
        var data=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data");
        // Takes `--bench W H SECONDS OUTPUT [SCENE]`, with the scene defaulting to "cards";
        // int.Parse throws on a non-numeric size. A "--bench" with any other argument count falls
        // through the later checks and opens the normal window.
        if (args.Length==5 || args.Length==6) if (args[0]=="--bench") return Bench.Run(app,int.Parse(args[1]),int.Parse(args[2]),int.Parse(args[3]),args[4],args.Length==6?args[5]:"cards");
        if (args.Length==2 || args.Length==3) if (args[0]=="--live-check") return LiveCheck.Run(app,args[1],args.Length==3?args[2]:"cards");
        if (args.Length==3 && args[0]=="--import"){
        // `--import FILE PATH`: the store opens at PATH.
        var storage=new Store(args[2]);
        // Each later step depends on this read: with no tasks the run exits 0 before a trainee is
        // chosen or import.log is written.
        var content=ImproImport.Read(args[1]);
        if (content.Tasks.Count==0) return 0;
        var trainee=ImproImport.Target(storage,content,true);
        var added=ImproImport.Apply(storage,trainee,content);
        // import.log lives in the store folder. Newlines from Describe become " / " so that each
        // import stays on one log line.
        System.IO.File.AppendAllText(System.IO.Path.Combine(args[2],"import.log"),
            content.Describe().Replace("\n"," / ")+" -> "+trainee.Name+": "+added+" added"+Environment.NewLine);
        // The exit code is the number of tasks added; for example, 12 new tasks exit with 12.
        return added;}
        // Screens use a data folder under the temp directory rather than the real data folder
        // beside the executable.
        if (args.Length==2 && args[0]=="--screens") return Screens.Run(app,System.IO.Path.Combine(System.IO.Path.GetTempPath(),"dorlerio-screens-data"),args[1]);
        // Only the normal windowed start reaches this point; every command-line mode above has
        // already returned.
        Updater.RemoveRetired();
        return app.Run(new Shell(data,true));
        }
        }

    internal static class Badges
    {
        static readonly Color Hands=Color.FromRgb(0x3B,0x82,0xF6), Feet=Color.FromRgb(0x16,0xA3,0x4A), Heels=Color.FromRgb(0xE0,0x84,0x0B), Cross=Color.FromRgb(0x8B,0x5C,0xF6), Balance=Color.FromRgb(0x0E,0x9E,0x9C);
        /// <summary>
        /// Path markup in the same 24×24 box as the glyph canvases; Geometry.Parse turns it into a
        /// shape.
        /// </summary>
        const string HandPath="M8,22 C5.5,22 4,20 4,17.5 L3,12.5 C2.8,11.2 4.6,10.8 5,12 L6,14.5 L6,5.5 C6,4.2 8,4.2 8,5.5 L8,12 L8,3.8 C8,2.5 10,2.5 10,3.8 L10,12 L10,4.5 C10,3.2 12,3.2 12,4.5 L12,12 L12,6.5 C12,5.2 14,5.2 14,6.5 L14,16.5 C14,19.8 12,22 9.5,22 Z";
        // Heel mass plus four toes that taper in width AND in size, so a foot reads as one unit.
        static readonly double[][] Toes={new[]{8.6,6.6,1.7},new[]{11.2,6.1,1.35},new[]{13.4,7.0,1.1},new[]{15.0,8.6,0.95}};
        const string FootPath="M10,22.5 C6.5,22.5 6.2,18.5 7,15.5 C7.8,12.5 7.5,10.5 9.5,9.5 C12.5,8.2 13.8,11 13.2,14 C12.6,17 13.6,22.5 10,22.5 Z";

        /// <summary>
        /// Builds a badge of `size` units. The tint is chosen from the movement's name and the
        /// glyph from the id, so ids 1–13 each get a drawing, while any other id gets only the
        /// tinted square and its tooltip.
        /// </summary>
        public static FrameworkElement Movement(int id,double size=26)
        {
            var name=Movements.Name(id);
            var symbol=new System.Windows.Controls.Canvas{Width=24,Height=24};
            Color fill;
            // Order decides ties. A name with "+" is a cross even if it also says Hand or Heel,
            // and Heel is tested before Hand; anything unmatched takes the foot colour.
            if (name.Contains("+")) {fill=Cross;}
            else if (name.StartsWith("Balance",StringComparison.Ordinal)) {fill=Balance;}
            else if (name.Contains("Heel")) {fill=Heels;}
            else if (name.Contains("Hand")) {fill=Hands;}
            else fill=Feet;
            switch(id)
            {
                case 1: Pair(symbol,Hand); break;
                case 2: Hand(symbol,false,0,1); break;
                case 3: Hand(symbol,true,0,1); break;
                case 4: Pair(symbol,(c,l,x,s)=>Foot(c,l,x,s,false)); break;
                case 5: Foot(symbol,false,0,1,false); break;
                case 6: Foot(symbol,true,0,1,false); break;
                case 7: Pair(symbol,(c,l,x,s)=>Foot(c,l,x,s,true)); break;
                case 8: Foot(symbol,false,0,1,true); break;
                case 9: Foot(symbol,true,0,1,true); break;
                // A hand and a foot of opposite sides, each at 0.70 scale and pushed 5 units
                // apart.
                case 10: Hand(symbol,false,-5,0.70); Foot(symbol,true,5,0.70,false); break;
                case 11: Hand(symbol,true,-5,0.70); Foot(symbol,false,5,0.70,false); break;
                // A single foot at 0.8 scale, nudged 2 units off centre, above a white bar.
                case 12: Foot(symbol,false,-2,0.8,false); Beam(symbol); break;
                case 13: Foot(symbol,true,2,0.8,false); Beam(symbol); break;
            }
            // One-sided movements also carry a white L or R; crosses name no side.
            var whole=new Grid{Width=size,Height=size};
            // At the default size of 26 the corner radius is about 7.3. The 0.12 margin leaves
            // about 19.8 units for the 24-unit glyph, and the Viewbox scales it down to fit.
            whole.Children.Add(new Border{CornerRadius=new CornerRadius(size*0.28),Background=Frozen(fill)});
            whole.Children.Add(new Viewbox{Child=symbol,Margin=new Thickness(size*0.12)});
            // A name starting "R " or ending " R Foot" gets R, and the L forms likewise; any other
            // name gets no letter.
            var side=name.StartsWith("R ",StringComparison.Ordinal) || name.EndsWith(" R Foot",StringComparison.Ordinal) ? "R"
                : name.StartsWith("L ",StringComparison.Ordinal) || name.EndsWith(" L Foot",StringComparison.Ordinal) ? "L" : null;
            if (side!=null && !name.Contains("+"))
                whole.Children.Add(new TextBlock{Text=side,FontSize=size*0.34,FontWeight=FontWeights.Black,Foreground=Brushes.White,
                    HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(0,0,size*0.08,size*0.02)});
            whole.ToolTip=name;
            return whole;
        }

        /// <summary>name with its movement beside it.</summary>
        public static StackPanel Named(int id,UIElement label,double size=26)
        {
            // The badge sits 8 units left of the label, both centred vertically. A label that is
            // not a FrameworkElement keeps its own alignment.
            var row=new StackPanel{Orientation=Orientation.Horizontal};
            var badge=Movement(id,size);
            badge.Margin=new Thickness(0,0,8,0);
            badge.VerticalAlignment=VerticalAlignment.Center;
            row.Children.Add(badge);
            if (label is FrameworkElement element) element.VerticalAlignment=VerticalAlignment.Center;
            row.Children.Add(label);
            return row;
        }

        /// <summary>
        /// Draws the left copy mirrored at dx −5 and the right copy at +5, both at 0.72 scale.
        /// </summary>
        static void Pair(Canvas c,Action<Canvas,bool,double,double> draw) {draw(c,true,-5,.72); draw(c,false,5,.72);}
        static void Hand(Canvas c,bool left,double dx,double scale) {Add(c,new System.Windows.Shapes.Path{Data=Geometry.Parse(HandPath),Fill=Brushes.White},left,dx,scale);}
        /// <summary>
        /// A heel foot dims sole and toes to 0.55 opacity and adds a full-opacity disc at the heel,
        /// so heel movements differ from whole-foot ones.
        /// </summary>
        static void Foot(Canvas c,bool left,double dx,double scale,bool heel)
        {
            var d=new Canvas{Width=24,Height=24};
            d.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse(FootPath),Fill=Brushes.White,Opacity=heel?.55:1});
            foreach (var t in Toes) d.Children.Add(Dot(t[0],t[1],t[2],heel?.55:1));
            if (heel) d.Children.Add(Dot(10.1,19.6,3.1,1));
            Add(c,d,left,dx,scale);
        }
        static void Beam(Canvas c) {c.Children.Add(new Rectangle{Width=18,Height=2.2,RadiusX=1,RadiusY=1,Fill=Brushes.White,RenderTransform=new TranslateTransform(3,21.6)});}
        /// <summary>
        /// Translating by (x−r, y−r) centres the circle on (x, y). For example, the toe (8.6, 6.6,
        /// 1.7) spans 6.9 to 10.3 across.
        /// </summary>
        static Ellipse Dot(double x,double y,double r,double opacity) {return new Ellipse{Width=r*2,Height=r*2,Fill=Brushes.White,Opacity=opacity,RenderTransform=new TranslateTransform(x-r,y-r)};}
        static void Add(Canvas c,UIElement shape,bool left,double dx,double scale)
        {
            var transform=new TransformGroup();
            // Scaling around (12,12) with a negative x factor mirrors the shape about the box's
            // centre line. The translate is added after the scale, so dx is not mirrored and a
            // left copy at −5 stays on the left.
            transform.Children.Add(new ScaleTransform(left?-scale:scale,scale,12,12));
            transform.Children.Add(new TranslateTransform(dx,0));
            var group=new Canvas{Width=24,Height=24,RenderTransform=transform};group.Children.Add(shape);c.Children.Add(group);
        }
        /// <summary>
        /// A frozen brush can no longer change, and WPF can share it across threads and skip change
        /// tracking.
        /// </summary>
        static Brush Frozen(Color c) {var b=new SolidColorBrush(c);b.Freeze();return b;}

        static readonly System.Collections.Generic.Dictionary<string,string> FeedbackMarks=new System.Collections.Generic.Dictionary<string,string>
        {
            {"pulse","●"},{"cards","▮"},{"sky","★"},{"baseball","HR"},{"archery","◎"},
            {"rose","✿"},{"sea","⛵"},{"rocket","🚀"},{"aurora","✦"},{"tree","🌸"},{"treadmill","🏃"}
        };
        /// <summary>
        /// Returns an object: bare text for a null or unknown scene id, otherwise a panel with the
        /// mark chip before the text.
        /// </summary>
        public static object Feedback(string id,string name)
        {
            var text=new TextBlock{Text=name,VerticalAlignment=VerticalAlignment.Center};
            string mark;
            if (!FeedbackMarks.TryGetValue(id??"",out mark)) return text;
            // The chip's font list puts symbol and emoji fonts first, so marks such as ★ or 🚀 find
            // a glyph.
            var chip=new Border{
                Background=Frozen(Color.FromRgb(36,47,74)),CornerRadius=new CornerRadius(7),
                Padding=new Thickness(5,0,5,1),Margin=new Thickness(0,0,6,0),MinWidth=22,
                VerticalAlignment=VerticalAlignment.Center,
                Child=new TextBlock{
                    Text=mark,FontSize=11.5,FontWeight=FontWeights.Bold,
                    Foreground=Frozen(Color.FromRgb(255,224,122)),HorizontalAlignment=HorizontalAlignment.Center,
                    FontFamily=new FontFamily("Segoe UI Symbol, Segoe UI Emoji, Segoe UI")
                }
            };
            var panel=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
            panel.Children.Add(chip);panel.Children.Add(text);
            return panel;
        }
    }

    internal static class Bench
    {
        /// <summary>
        /// Runs one borderless window for a 1 s warm-up plus `seconds` of measurement, then reports
        /// and closes. The return value of application.Run becomes the exit code.
        /// </summary>
        public static int Run(Application application,int width,int height,int seconds,string output,string scene)
        {
            // Report's header prints "54 BPM" as fixed text, so it matches only while TempoBpm
            // stays 54.
            var settings=new Dorlerio.Core.SessionSettings{TempoBpm=54,Repetitions=1000,CountIn=0,SobMs=15,DifficultyMs=100,Scene=scene};
            var page=new TrainingPage(null,settings,"Benchmark","Two Hands · 1000 reps") {Bench=true};
            var window=new Window{Content=page,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.Manual};
            var frames=new System.Collections.Generic.List<double>();
            var costs=new System.Collections.Generic.List<double>();
            var latencies=new System.Collections.Generic.List<double>();
            bool measuring=false;
            page.FrameObserved=(at,cost)=>{
                if (!measuring) return;
                // Repeated callbacks for the same frame time add one frame, so fps counts distinct
                // frames, while costs keeps every callback.
                if (frames.Count==0 || frames[frames.Count-1]!=at) frames.Add(at);
                costs.Add(cost);
            };
            page.LatencyObserved=(latency)=>{if (measuring) latencies.Add(latency);};
            window.SourceInitialized+=(s,e)=>{
                var device=PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
                window.Left=0;window.Top=0;
                // Converts the requested physical pixels to device-independent units; for example,
                // 1920 px at scale 1.5 gives 1280.
                window.Width=width/device.M11;window.Height=height/device.M22;};
            window.ContentRendered+=(s,e)=>{
                page.PrepareView();
                var engine=new Dorlerio.Core.SessionEngine(settings);
                engine.Segment(settings.Repetitions,0);
                // Events for seconds+1 cover the warm-up plus the measured span. The thread is
                // marked background so it cannot keep the process alive after the window closes.
                var feeder=new System.Threading.Thread(()=>Feed(page,engine,settings,seconds+1))
                    {IsBackground=true,Priority=System.Threading.ThreadPriority.AboveNormal};
                var process=System.Diagnostics.Process.GetCurrentProcess();
                var cpuStart=process.TotalProcessorTime;
                var wall=System.Diagnostics.Stopwatch.StartNew();
                feeder.Start();
                var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
                // The first tick ends the warm-up. Only from here are samples kept, and CPU time
                // and the wall clock start again at this point.
                timer.Tick+=(f,g)=>{
                    timer.Stop();
                    measuring=true;
                    process.Refresh();cpuStart=process.TotalProcessorTime;wall.Restart();
                    var end=new DispatcherTimer{Interval=TimeSpan.FromSeconds(seconds)};
                    end.Tick+=(b,c)=>{
                        end.Stop();
                        measuring=false;
                        process.Refresh();
                        // CPU milliseconds over wall milliseconds: 500 ms over 10,000 ms is 5 % of
                        // one core, and with several busy cores it can exceed 100.
                        var cpu=(process.TotalProcessorTime-cpuStart).TotalMilliseconds/wall.Elapsed.TotalMilliseconds*100;
                        Report(output,width,height,seconds,frames,costs,latencies,cpu,window);
                        window.Close();
                    };
                    end.Start();
                };
                timer.Start();
            };
            return application.Run(window);
        }

        /// <summary>
        /// Builds every event in advance and sorts it by time. It then waits on the page clock,
        /// feeds each frame to the engine on this thread, and queues the resulting update for the
        /// UI thread.
        /// </summary>
        static void Feed(TrainingPage page,Dorlerio.Core.SessionEngine engine,Dorlerio.Core.SessionSettings settings,int seconds)
        {
            // A fixed seed makes every run send the same jitter and errors.
            var random=new Random(20261019);
            // 60000/54 is about 1111.1 ms, and multiplied by 0.9958 this gives about 1106.4 ms per
            // beat.
            double beat=60000.0/settings.TempoBpm*0.9958;
            double start=page.Now+300;
            var events=new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double,byte[]>>();
            // With seconds = 11, 11000/1106.4 is about 9.94, so 9 + 1 = 10 beats, capped at
            // Repetitions.
            for (int i=0;i<(int)(seconds*1000/beat)+1 && i<settings.Repetitions;i++)
            {
                // The counter counts down from Repetitions−1: 999, 998, and so on.
                int counter=settings.Repetitions-1-i;
                double at=start+i*beat;
                events.Add(new System.Collections.Generic.KeyValuePair<double,byte[]>(at+random.Next(0,65),BeatFrame(counter)));
                // The error mimics real presses rather than being always "on time".
                int error=random.Next(-120,121);
                // A positive error places the input before its beat; an error of 100 lands 100 ms
                // early, plus 0–64 ms of jitter.
                events.Add(new System.Collections.Generic.KeyValuePair<double,byte[]>(at-error+random.Next(0,65),InputFrame(counter,error)));
            }
            foreach(var e in events.OrderBy(x=>x.Key))
            {
                while (page.Now<e.Key) System.Threading.Thread.Sleep(1);
                Dorlerio.Core.McuFrame frame;
                Dorlerio.Core.McuProtocol.TryEvent(e.Value,(byte)67,out frame);
                var update=engine.Receive(frame,(long)page.Now,e.Value);
                double at=page.Now;
                // `at` is captured on this thread, so Apply gets the moment the update was
                // produced and not the moment the UI thread runs it.
                page.Dispatcher.BeginInvoke((Action)(()=>page.Apply(update,at)));
            }
        }
        static byte[] BeatFrame(int counter)
        {
            var frame=new byte[]{0,0x3A,67,80,0,0,0,0,0,0x3A,69,0,0,0,0,0,0};
            // Writes the counter big-endian into bytes 7–8; 999 gives 0x03, 0xE7.
            frame[7]=(byte)(counter>>8);frame[8]=(byte)counter;return frame;
        }
        static byte[] InputFrame(int counter,int error)
        {
            // The frame carries no sign. The zone is 1 for an error of zero or above and 3 for a
            // negative error, and the size goes in bytes 8–9.
            int magnitude=Math.Abs(error); int zone=error>=0?1:3;
            var frame=new byte[]{0,0x3A,67,81,0,0,0,0,0,0,0,0x3A,69,0,0,0,0};
            // In an input frame the counter goes into bytes 5–6, again high byte first.
            frame[5]=(byte)(counter>>8);frame[6]=(byte)counter;
            frame[8]=(byte)(magnitude>>8);frame[9]=(byte)magnitude;frame[10]=(byte)zone;return frame;
        }

        static void Report(string output,int width,int height,int seconds,System.Collections.Generic.List<double> frames,
            System.Collections.Generic.List<double> costs,System.Collections.Generic.List<double> latencies,double cpu,Window window)
        {
            var intervals=new System.Collections.Generic.List<double>();
            // N frame times give N−1 intervals; with fewer than two frames the interval figures
            // print as 0.
            for (int i=1;i<frames.Count;i++) intervals.Add(frames[i]-frames[i-1]);
            var device=PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            var lines=new System.Collections.Generic.List<string>{
                string.Format(CultureInfo.InvariantCulture,"window {0}x{1} px (dpi scale {2:0.##}), {3} s, 54 BPM, one input per beat",width,height,device.M11,seconds),
                string.Format(CultureInfo.InvariantCulture,"frames: {0} ({1:0.0} fps), interval mean {2:0.0} ms, p95 {3:0.0}, max {4:0.0}",frames.Count,frames.Count/(double)seconds,Mean(intervals),Percentile(intervals,95),Max(intervals)),
                string.Format(CultureInfo.InvariantCulture,"per-frame UI work: mean {0:0.000} ms, p95 {1:0.000}, max {2:0.000}",Mean(costs),Percentile(costs,95),Max(costs)),
                string.Format(CultureInfo.InvariantCulture,"input to next frame: {0} samples, mean {1:0.0} ms, p95 {2:0.0}, max {3:0.0}",latencies.Count,Mean(latencies),Percentile(latencies,95),Max(latencies)),
                string.Format(CultureInfo.InvariantCulture,"process CPU: {0:0} % of one core",cpu),
                string.Format(CultureInfo.InvariantCulture,"render tier: {0}",System.Windows.Media.RenderCapability.Tier>>16)
            };
            // Overwrites the text report and writes the snapshot beside it under the same name
            // with a .png extension.
            System.IO.File.WriteAllLines(output,lines);
            Snapshot(window,System.IO.Path.ChangeExtension(output,".png"));
        }
        static void Snapshot(Window window,string file)
        {
            var device=PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            // Renders at physical pixel size, with DPI scaled to match, so the PNG is
            // pixel-for-pixel with the screen.
            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Round(window.ActualWidth*device.M11),
                (int)Math.Round(window.ActualHeight*device.M22),96*device.M11,96*device.M22,System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream=System.IO.File.Create(file)) encoder.Save(stream);
        }
        static double Mean(System.Collections.Generic.List<double> values) {return values.Count==0?0:values.Average();}
        static double Max(System.Collections.Generic.List<double> values) {return values.Count==0?0:values.Max();}
        static double Percentile(System.Collections.Generic.List<double> values,int p)
        {
            if (values.Count==0) return 0;
            var ordered=values.OrderBy(x=>x).ToList();
            // Nearest-rank percentile. With 40 values, p95 gives ceil(38)−1 = 37, the 38th
            // smallest; with one value the index is 0.
            return ordered[Math.Min(ordered.Count-1,(int)Math.Ceiling(p/100.0*ordered.Count)-1)];
        }
    }

    /// <summary>How the running shows are dressed: card stack or not, schedule, background image.</summary>
    public sealed class DisplayPrefs
    {
        public double CardRaise;

        /// <summary>
        /// `pc` caches the preferences loaded from display.json, `active` holds a trainee's
        /// preferences that take precedence when set, and `saveActive` is the save callback that
        /// goes with `active`.
        /// </summary>
        static DisplayPrefs pc,active;static Action saveActive;
        static string File {get {return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data","display.json");}}

        /// <summary>
        /// The file is read at most once and then cached in `pc`; later changes to display.json are
        /// not picked up while the program runs.
        /// </summary>
        public static DisplayPrefs Current
        {
            get
            {
                if (active!=null) return active;
                if (pc!=null) return pc;
                try
                {
                    if (System.IO.File.Exists(File)) pc=new JavaScriptSerializer().Deserialize<DisplayPrefs>(System.IO.File.ReadAllText(File,System.Text.Encoding.UTF8));
                }catch (Exception ex){App.Log("display.json: "+ex.GetBaseException().Message);}
                if (pc==null) pc=new DisplayPrefs();
                pc.Repair();
                return pc;
            }
        }

        /// <summary>Make a trainee's choices the ones in effect.</summary>
        public static void Use(DisplayPrefs prefs,Action save=null)
            {if (prefs!=null) prefs.Repair();active=prefs;saveActive=prefs!=null?save:null;}

        /// <summary>
        /// A file that omits Cards or Background, or gives them as null, is brought back to an
        /// empty map and an empty string.
        /// </summary>
        void Repair()
        {
            if (Cards==null) Cards=new System.Collections.Generic.Dictionary<string,bool>();
            if (Background==null) Background="";
        }
        /// <summary>
        /// The clone gets its own Cards dictionary, so changing a copy's card choices leaves the
        /// original untouched.
        /// </summary>
        public DisplayPrefs Copy()
            {var c=(DisplayPrefs)MemberwiseClone();c.Cards=new System.Collections.Generic.Dictionary<string,bool>(Cards??new System.Collections.Generic.Dictionary<string,bool>());return c;}
        /// <summary>
        /// Only the exact instance in effect is saved through the trainee's callback. A Copy of it,
        /// or any other instance, is written to display.json.
        /// </summary>
        public void Save()
        {
            if (ReferenceEquals(this,active) && saveActive!=null) {saveActive();return;}
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File));
                // Written as UTF-8 without a byte-order mark, creating the data folder if needed.
                System.IO.File.WriteAllText(File,new JavaScriptSerializer().Serialize(this),new System.Text.UTF8Encoding(false));
            }catch (Exception ex){App.Log("display.json: "+ex.GetBaseException().Message);}
        }

        /// <summary>whether a scene's cards show when the trainee has made no choice about them.</summary>
        public static bool DefaultOn(string scene) {return scene!="sky" && scene!="sea" && scene!="rocket" && scene!="pulse" && scene!="treadmill";}
        public bool CardsOn(string scene)
        {
            // The "cards" scene never shows the extra card stack, whatever is stored. Other scenes
            // use the stored choice, and failing that, the scene default.
            if (scene=="cards") return false;
            bool on;
            return Cards.TryGetValue(scene,out on)?on:DefaultOn(scene);
        }

        /// <summary>
        /// Keyed by scene id; a missing key means the trainee has made no choice for that scene.
        /// </summary>
        public System.Collections.Generic.Dictionary<string,bool> Cards=new System.Collections.Generic.Dictionary<string,bool>();
        public double CardScale=0.62;
        public bool ShowSchedule=true;
        public string Background="";
    }
}
