using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Tree {
	/// <summary>
	/// Draws a tree whose blossoms open as hits are scored. Hit only queues work in fields, and
	/// Animate applies it once per frame. When all 64 blossoms are open, they and any fruit fall
	/// and fade. The tree is then cleared and blossoms queued in the meantime start the next round.
	/// </summary>
	internal sealed class TreeScene : Canvas, IFeedbackScene {
		const double W = 1422, H = 590, TreeX = 740, Ground = 470;
		static readonly Color[] Palette = { Color.FromRgb(255,183,208), Color.FromRgb(255,255,255), Color.FromRgb(201,182,255), Color.FromRgb(255,224,106), Color.FromRgb(255,154,138), Color.FromRgb(168,224,255), Color.FromRgb(255,138,200), Color.FromRgb(255,200,138) };
		/// <summary>
		/// These two stops are the sky brush's only gradient stops, so Progress can retint the sky
		/// by changing their colours in place.
		/// </summary>
		readonly GradientStop skyTop = new GradientStop(Color.FromRgb(214,238,255),0), skyBottom = new GradientStop(Color.FromRgb(255,246,230),0.8);
		/// <summary>
		/// Durations in milliseconds, in the same units as the now value passed to Animate.
		/// </summary>
		const double BloomMs = 420, FruitMs = 900, FallMs = 2600, FlyMs = 6500;
		const int Blossoms = 64, Fruits = 8, Petals = 24, Flyers = 6;
		readonly Canvas[] blossoms = new Canvas[Blossoms];
		readonly Ellipse[][] blossomPetals = new Ellipse[Blossoms][];
		readonly ScaleTransform[] blossomSize = new ScaleTransform[Blossoms];
		readonly TranslateTransform[] blossomFall = new TranslateTransform[Blossoms];
		/// <summary>
		/// A bloomAt of negative infinity marks a blossom as closed. fallSpeed is in pixels per
		/// millisecond of fall time.
		/// </summary>
		readonly double[] bloomAt = new double[Blossoms], fallSpeed = new double[Blossoms];
		readonly Point[] blossomAt = new Point[Blossoms];
		readonly Ellipse[] fruits = new Ellipse[Fruits];
		readonly ScaleTransform[] fruitSize = new ScaleTransform[Fruits];
		readonly TranslateTransform[] fruitFall = new TranslateTransform[Fruits];
		readonly double[] fruitAt = new double[Fruits];
		/// <summary>
		/// Fruit grows in this array order, one place per boost while the tree is not full.
		/// </summary>
		readonly Point[] fruitPlaces = { new Point(650,270), new Point(790,230), new Point(870,290), new Point(600,230), new Point(720,200), new Point(830,160), new Point(690,290), new Point(900,220) };
		readonly Ellipse[] petals = new Ellipse[Petals];
		readonly double[] petalStart = new double[Petals], petalX = new double[Petals], petalY = new double[Petals], petalDrift = new double[Petals];
		readonly Canvas[] flyers = new Canvas[Flyers];
		readonly ScaleTransform[] wings = new ScaleTransform[Flyers], farWings = new ScaleTransform[Flyers], flyerFace = new ScaleTransform[Flyers];
		readonly RewardCounter counter = new RewardCounter("🌸");
		readonly BoostBanner banner = new BoostBanner(44);
		/// <summary>
		/// The fixed seed gives the same blossom layout on every run.
		/// </summary>
		readonly Random random = new Random(17);
		/// <summary>
		/// NaN makes the first frame's dt zero. Negative infinity in fallAt or flyAt means no fall
		/// or flight is under way.
		/// </summary>
		double lastNow = double.NaN, fallAt = double.NegativeInfinity, flyAt = double.NegativeInfinity;
		/// <summary>
		/// Starting at -1 makes the first Animate call push the SOB count to the counter.
		/// </summary>
		bool rewards = true; int shownCount = -1;
		/// <summary>
		/// open is both the count of opened blossoms and the index of the next one to open. btb is
		/// the best streak so far, and lastRecordBtb is the best streak already celebrated with
		/// flyers.
		/// </summary>
		int open, grown, sobCount, streak, btb, lastRecordBtb, nextColor;
		double nextPetal;
		/// <summary>
		/// Blossoms and boosts queued by Hit and Boost, and used up in Animate.
		/// </summary>
		bool boostPending; int bloomPending;

		public TreeScene() {
			Width = W; Height = H; ClipToBounds = true; Kit.SetFocusX(this,735);
			Background = new LinearGradientBrush { StartPoint = new Point(0,0), EndPoint = new Point(0,1), GradientStops = { skyTop, skyBottom } };
			// The static backdrop is cached as one bitmap and ignores the mouse.
			var scenery = new Canvas { CacheMode = new BitmapCache(), IsHitTestVisible = false };
			Cloud(scenery,200,50,0.7); Cloud(scenery,1120,90,0.55); Cloud(scenery,470,120,0.45);
			var hill = new Path { Data = Geometry.Parse("M0,470 C300,400 600,380 760,390 C960,402 1200,440 1422,430 L1422,590 L0,590 Z"), Fill = new LinearGradientBrush(Color.FromRgb(159,216,122),Color.FromRgb(111,184,90),90) };
			Put(scenery,hill,0,0);
			var trunk = new Path { Data = Geometry.Parse("M690,470 C700,400 690,330 660,280 L690,270 C720,320 735,350 745,330 C760,300 790,270 830,250 L842,268 C800,295 780,330 770,380 C765,420 772,450 780,470 Z"), Fill = Kit.Frozen(Color.FromRgb(138,90,52)), Stroke = Kit.Frozen(Color.FromRgb(94,58,30)), StrokeThickness = 3 };
			Put(scenery,trunk,0,0);
			var puffs = new[] { new Point(640,200), new Point(TreeX,150), new Point(840,190), new Point(590,260), new Point(890,260), new Point(700,250), new Point(800,260) };
			foreach (var p in puffs) {
				// Subtracting half the 170×140 size centres each foliage puff on its point.
				Put(scenery,new Ellipse { Width=170, Height=140, Fill=new RadialGradientBrush(Color.FromRgb(140,216,106),Color.FromRgb(78,164,72)) { GradientOrigin=new Point(0.35,0.3) } },p.X-85,p.Y-70);
			}
			Children.Add(scenery);
			for (int i=0;i<Blossoms;i++) {
				// Blossom i sits in the puff i % 7, so i = 8 uses the puff at (740,150). Taking
				// the square root of the random radius spreads blossoms evenly over a 72×56
				// ellipse instead of bunching them at the centre.
				var c=puffs[i%puffs.Length]; double a=random.NextDouble()*Math.PI*2, rr=Math.Sqrt(random.NextDouble()); blossomAt[i]=new Point(c.X+Math.Cos(a)*rr*72,c.Y+Math.Sin(a)*rr*56);
				// Each petal turns by a multiple of 72° about (5.5,13). After the -5.5,-13 offset,
				// that point is the flower's origin, so the five petals form a ring.
				var flower=new Canvas(); blossomPetals[i]=new Ellipse[5]; for (int j=0;j<5;j++) { blossomPetals[i][j]=new Ellipse { Width=11, Height=11, RenderTransform=new RotateTransform(j*72,5.5,13) }; Put(flower,blossomPetals[i][j],-5.5,-13); }
				Put(flower,new Ellipse { Width=8, Height=8, Fill=Kit.Frozen(Color.FromRgb(255,216,74)) },-4,-4);
				// Scale comes before translate in the group, so the fall offset is not shrunk by
				// the bloom scale. A scale of 0 hides the flower until it blooms.
				blossomSize[i]=new ScaleTransform(0,0); blossomFall[i]=new TranslateTransform(); var g=new TransformGroup(); g.Children.Add(blossomSize[i]); g.Children.Add(blossomFall[i]); flower.RenderTransform=g; blossoms[i]=flower; bloomAt[i]=double.NegativeInfinity; Put(this,flower,blossomAt[i].X,blossomAt[i].Y);
			}
			for (int i=0;i<Fruits;i++) {
				// The scale centre (17,0) is the top middle of the 34‑pixel fruit, so fruit grows
				// downward from its stalk.
				fruitSize[i]=new ScaleTransform(0,0,17,0); fruitFall[i]=new TranslateTransform(); fruits[i]=new Ellipse { Width=34,Height=34, Fill=new RadialGradientBrush(Color.FromRgb(255,138,106),Color.FromRgb(224,58,46)){GradientOrigin=new Point(0.35,0.3)}, Stroke=Kit.Frozen(Color.FromRgb(154,34,24)),StrokeThickness=1.5 }; var g=new TransformGroup(); g.Children.Add(fruitSize[i]); g.Children.Add(fruitFall[i]); fruits[i].RenderTransform=g; fruitAt[i]=double.NegativeInfinity; Put(this,fruits[i],fruitPlaces[i].X,fruitPlaces[i].Y);
			}
			// Petals have no Canvas position. Each is placed only by its TranslateTransform and
			// starts invisible.
			for (int i=0;i<Petals;i++) { petals[i]=new Ellipse { Width=10,Height=6,Fill=Kit.Frozen(Color.FromArgb(216,255,180,204)),Opacity=0,RenderTransform=new TransformGroup{Children={new RotateTransform(),new TranslateTransform()}},IsHitTestVisible=false }; petalStart[i]=double.NegativeInfinity; Children.Add(petals[i]); }
			var colors=new[]{Color.FromRgb(255,179,59),Color.FromRgb(127,184,255),Color.FromRgb(255,126,200),Color.FromRgb(176,140,255),Color.FromRgb(106,216,154),Color.FromRgb(255,224,106)};
			for (int i=0;i<Flyers;i++) {
				var f=new Canvas { Opacity=0, IsHitTestVisible=false };
				// The far wing colour is the near colour at 75%, so (255,179,59) becomes
				// (191,134,44).
				var c=Kit.Frozen(Color.FromRgb(74,58,42)); var wc=colors[i]; var wd=Color.FromRgb((byte)(wc.R*0.75),(byte)(wc.G*0.75),(byte)(wc.B*0.75));
				farWings[i]=new ScaleTransform(1,1,0,0); var far=new Canvas { RenderTransform=farWings[i] }; far.Children.Add(new Path{Data=Geometry.Parse("M2,0 C-2,-20 10,-34 26,-31 C29,-22 18,-7 4,0 Z"),Fill=Kit.Frozen(wd), RenderTransform=new TranslateTransform(-4,0)}); far.Children.Add(new Path{Data=Geometry.Parse("M0,0 C-14,-3 -22,-17 -13,-24 C-5,-22 -1,-11 0,0 Z"),Fill=Kit.Frozen(wd), RenderTransform=new TranslateTransform(-4,0)});
				f.Children.Add(far); Put(f,new Ellipse{Width=26,Height=6,Fill=c},-12,-3);
				Put(f,new Path{Data=Geometry.Parse("M12,-1 C16,-8 19,-11 22,-12 M12,-1 C17,-6 21,-8 24,-8"),Stroke=c,StrokeThickness=1.2},0,0);
				wings[i]=new ScaleTransform(1,1,0,0); var near=new Canvas{RenderTransform=wings[i]}; near.Children.Add(new Path{Data=Geometry.Parse("M2,0 C-2,-20 10,-34 26,-31 C29,-22 18,-7 4,0 Z"),Fill=Kit.Frozen(wc),Stroke=c,StrokeThickness=1.2}); near.Children.Add(new Path{Data=Geometry.Parse("M0,0 C-14,-3 -22,-17 -13,-24 C-5,-22 -1,-11 0,0 Z"),Fill=Kit.Frozen(wc),Stroke=c,StrokeThickness=1.2}); f.Children.Add(near);
				// The mirror scale comes before the translate, so a flyer flips about its own body
				// rather than about the canvas origin.
				flyerFace[i]=new ScaleTransform(1,1); f.RenderTransform=new TransformGroup{Children={flyerFace[i],new TranslateTransform()}}; flyers[i]=f; Children.Add(f);
			}
			Put(this,counter,1202,18); Put(this,banner,411,26);
		}
		public FrameworkElement View { get { return this; } }
		static void Put(Canvas c, UIElement e, double x, double y) { Canvas.SetLeft(e,x); Canvas.SetTop(e,y); c.Children.Add(e); }
		/// <summary>
		/// Each array holds x, y, width and height for one ellipse, and all four are multiplied by
		/// s.
		/// </summary>
		static void Cloud(Canvas c, double x, double y, double s) { var cl=new Canvas(); foreach(var p in new[]{new[]{0.0,30,90,50},new[]{40.0,0,110,80},new[]{110.0,18,90,62},new[]{20.0,34,170,46}}) Put(cl,new Ellipse{Width=p[2]*s,Height=p[3]*s,Fill=Kit.Frozen(Color.FromArgb(235,255,255,255))},p[0]*s,p[1]*s); Put(c,cl,x,y); }
		/// <summary>
		/// The colour index runs on across rounds. When the 64th blossom opens, the fall is set to
		/// start 420 ms later, once its bloom animation has ended. Each blossom gets a new fall
		/// speed of 0.05 to 0.10 px/ms.
		/// </summary>
		void Bloom(double now) { if (open>=Blossoms) return; int i=open++; var brush=Kit.Frozen(Palette[nextColor++%Palette.Length]); foreach(var petal in blossomPetals[i]) petal.Fill=brush; bloomAt[i]=now; blossomFall[i].X=blossomFall[i].Y=0; blossoms[i].Opacity=1; if(open==Blossoms){fallAt=now+BloomMs;for(int j=0;j<Blossoms;j++)fallSpeed[j]=.05+random.NextDouble()*.05;} }
		public bool Rewards { set { rewards=value; counter.Rewards=value; } }
		/// <summary>
		/// Blossom opacity and fall offsets are left as they are here, because Bloom restores them
		/// when each blossom reopens.
		/// </summary>
		public void Begin(FeedbackTask task) { counter.Set(0); counter.SetGauge(task.BoostEvery); open=grown=sobCount=streak=btb=lastRecordBtb=bloomPending=0; for(int i=0;i<Blossoms;i++){bloomAt[i]=double.NegativeInfinity; blossomSize[i].ScaleX=blossomSize[i].ScaleY=0;} for(int i=0;i<Fruits;i++){fruitAt[i]=double.NegativeInfinity;fruitSize[i].ScaleX=fruitSize[i].ScaleY=0;fruitFall[i].Y=0;} fallAt=flyAt=double.NegativeInfinity;boostPending=false;banner.Clear();Progress(0); }
		/// <summary>
		/// Beats produce no effect in this scene.
		/// </summary>
		public void Pulse(double atMs) {}
		/// <summary>
		/// Count-in hits are ignored. An SOB hit extends the streak and queues two blossoms, an OB
		/// hit queues one but breaks the streak, and any other grade just breaks it.
		/// </summary>
		public void Hit(FeedbackHit hit) { if (hit.CountIn) return; if (hit.Grade == Grade.SOB) { sobCount++; streak++; if (streak>btb) btb=streak; bloomPending+=2; } else { streak=0; if (hit.Grade==Grade.OB) bloomPending++; } }
		/// <summary>
		/// Only a flag is set here. Fruit and flyers are handled on the next Animate.
		/// </summary>
		public void Boost(int count) { boostPending=true; if (rewards) banner.Show(count); }
		public void Streak(int current, int boostEvery) { counter.Streak(current,boostEvery); }
		/// <summary>
		/// At a = 0 the sky runs from (214,238,255) at the top to (255,246,230) lower down. At a =
		/// 1 it runs from (255,214,183) to (255,208,144).
		/// </summary>
		public void Progress(double fraction) { double a=Kit.Clamp01(fraction); skyTop.Color=Color.FromRgb((byte)(214+41*a),(byte)(238-24*a),(byte)(255-72*a)); skyBottom.Color=Color.FromRgb(255,(byte)(246-38*a),(byte)(230-86*a)); }
		public bool Animate(double now, bool expectBeats) {
			// dt is held between 0 and 100 ms, so a stalled frame does not jump petal timing.
			double dt=double.IsNaN(lastNow)?0:Math.Min(100,Math.Max(0,now-lastNow)); lastNow=now;
			if(shownCount!=sobCount){shownCount=sobCount;counter.Set(sobCount);}
			// Once the fall has run its full 2600 ms, every blossom and fruit is cleared for a new
			// round. fallAt is not reset, but open is now 0, so this does not repeat.
			if(fallAt>0&&now-fallAt>=FallMs&&open>=Blossoms){open=0;grown=0;for(int i=0;i<Blossoms;i++){bloomAt[i]=double.NegativeInfinity;blossomSize[i].ScaleX=blossomSize[i].ScaleY=0;}for(int i=0;i<Fruits;i++){fruitAt[i]=double.NegativeInfinity;fruitSize[i].ScaleX=fruitSize[i].ScaleY=0;fruitFall[i].Y=0;}}
			// While the tree is full, queued blossoms stay in bloomPending and open after the
			// reset.
			bool full=open>=Blossoms; if(!full) while(bloomPending>0&&open<Blossoms){Bloom(now);bloomPending--;}
			if(boostPending){boostPending=false;if(rewards){
				if(grown<Fruits&&!full)fruitAt[grown++]=now;
				// Flyers launch only when the best streak beats the last celebrated one and the
				// current streak still equals it.
				if(btb>lastRecordBtb&&streak>=btb){lastRecordBtb=btb;flyAt=now;}
			}}
			double fd=now-fallAt;bool falling=fd>=0&&fd<FallMs&&open>=Blossoms;
			// Over 420 ms the scale is the Smooth value times a bump of up to 1.3 at the midpoint,
			// then holds at 1. While falling, each blossom drops at its own speed, sways ±18 px
			// and fades linearly to zero by 2600 ms.
			for(int i=0;i<Blossoms;i++){double t=double.IsNegativeInfinity(bloomAt[i])?-1:now-bloomAt[i];double s=t<0?0:t>=BloomMs?1:Kit.Smooth(t/BloomMs)*(1+.3*Math.Sin(t/BloomMs*Math.PI));blossomSize[i].ScaleX=blossomSize[i].ScaleY=s;if(falling&&t>=0){blossomFall[i].Y=fallSpeed[i]*fd;blossomFall[i].X=Math.Sin(fd/BloomMs+i)*18;blossoms[i].Opacity=Math.Max(0,1-fd/FallMs);}}
			// For the first 35% of 900 ms (315 ms) the fruit scales as 1.8·Smooth, then as 1.8 −
			// 0.8·Smooth. Its drop at 0.11 px/ms is capped at 452 − y, so a fruit at y = 270 stops
			// 182 px down after about 1655 ms.
			for(int i=0;i<Fruits;i++){double t=double.IsNegativeInfinity(fruitAt[i])?-1:now-fruitAt[i];double r=t/FruitMs;fruitSize[i].ScaleX=fruitSize[i].ScaleY=t<0?0:r>=1?1:r<.35?1.8*Kit.Smooth(r/.35):1.8-.8*Kit.Smooth((r-.35)/.65);if(falling&&t>=0){fruitFall[i].Y=Math.Min(452-fruitPlaces[i].Y,.11*fd);fruits[i].Opacity=Math.Max(0,1-fd/FallMs);}else fruits[i].Opacity=1;}
			// Every 900 to 1799 ms, the first petal idle for over 4 s is relaunched. Petals that
			// have never started count as idle. At most one petal starts per tick, and none does
			// if all are busy.
			nextPetal-=dt;if(nextPetal<=0){for(int i=0;i<Petals;i++)if(now-petalStart[i]>4000){petalStart[i]=now;petalX[i]=560+random.NextDouble()*360;petalY[i]=180+random.NextDouble()*120;petalDrift[i]=.02+random.NextDouble()*.05;break;}nextPetal=900+random.Next(0,900);}
			// A petal lives 4 s. It turns 0.2° and falls 0.07 px per ms, stays fully opaque for 3
			// s and then fades out over the last second.
			for(int i=0;i<Petals;i++){double t=now-petalStart[i];if(t<0||t>4000){if(petals[i].Opacity!=0)petals[i].Opacity=0;continue;}var g=(TransformGroup)petals[i].RenderTransform;((RotateTransform)g.Children[0]).Angle=t*.2;var tt=(TranslateTransform)g.Children[1];tt.X=petalX[i]+Math.Sin(t/400+i)*30+petalDrift[i]*t;tt.Y=petalY[i]+t*.07;petals[i].Opacity=t<3000?1:(4000-t)/1000;}
			double ft=(now-flyAt)/FlyMs;
			// Flyers fly in pairs (i/2), with a later start for each pair and a smaller one for
			// odd members. For i = 3, p = (ft − 0.14)/0.72, so each run takes 72% of the 6.5 s
			// flight and fades over its first and last 12%. Even flyers cross left to right and
			// odd ones right to left, across TreeX ± span. The far wing beats 0.35 rad behind the
			// near one.
			for(int i=0;i<Flyers;i++){double p=(ft-i/2*.1-i%2*.04)/.72;if(ft<0||ft>1||p<0||p>1){if(flyers[i].Opacity!=0)flyers[i].Opacity=0;continue;}flyers[i].Opacity=p<.12?p/.12:p<.88?1:(1-p)/.12;int d=i%2==0?1:-1;double span=470+i/2*40,ph=now/55+i*1.7;var tt=(TranslateTransform)((TransformGroup)flyers[i].RenderTransform).Children[1];tt.X=TreeX+d*span*(2*p-1)+Math.Sin(p*9+i)*14;tt.Y=150+i/2*55+Math.Sin(p*Math.PI*2.4+i)*45-7*Math.Sin(ph);flyerFace[i].ScaleX=d;wings[i].ScaleY=.22+.78*Math.Cos(ph);farWings[i].ScaleY=.22+.78*Math.Cos(ph-.35);}
			// Always reports that it is still animating.
			banner.Animate(now);return true;
		}
	}
}
