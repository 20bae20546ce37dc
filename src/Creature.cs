/*
 * Builds the tray mascot and the small service badges as WPF vector drawings inside a Viewbox, so
 * each one scales to whatever size it is given. Creature lays out a fixed 300 by 256 canvas and
 * picks colours, lamp, waves, sleep marks and face from the Mood, then adds looping animations.
 * When the system turns client-area animation off, every animated part is drawn in a still pose
 * instead. ServiceFace takes a colour and an expression from a hash of the service name, unless a
 * down state or an icon overrides them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
namespace SirenDesktop
{
public sealed class Creature:Viewbox{
/// <summary>
/// Frozen brushes are read-only and can be shared by every Creature, including across threads.
/// </summary>
static readonly Brush Body=Freeze(0xff,0x7a,0x1a),Arm=Freeze(0xe6,0x6e,0x17),
    Sun=Freeze(0xff,0xd2,0x3f),Lit=Freeze(0xff,0xe3,0x6e),Tongue=Freeze(0xff,0x4a,0x3d),
    Feet=Freeze(0xb3,0x55,0x12),Grey=Freeze(0x7c,0x7d,0x86),GreyGloss=Freeze(0x9c,0x9d,0xa6),
    Shine=Freeze(0xff,0xff,0xff);
/// <summary>
/// Read once when the type initialises, so changing the system setting while the app runs does not
/// affect creatures built later.
/// </summary>
static readonly bool Motion=SystemParameters.ClientAreaAnimation;
public Creature(Mood mood,Brush floor=null,Brush cap=null,Brush waves=null){
    FlowDirection=FlowDirection.LeftToRight;
    // Mood.Lost turns the feet, arms, body and lamp grey; Ringing and Worried both get the shaking
    // tilt and, unless a waves brush is passed, Paper-coloured waves.
    var lost=mood==Mood.Lost;
    var shaking=mood==Mood.Ringing||mood==Mood.Worried;
    // The outer canvas fixes the frame that the Viewbox scales; every part sits on the inner
    // canvas, shifted 30 right and 16 down.
    var box=new Canvas{Width=300,Height=256};var who=new Canvas
    {RenderTransform=new TranslateTransform(30,16)};box.Children.Add(who);
    Add(who,new Ellipse{Width=180,Height=18,Fill=floor??Look.Moss},30,214);
    var sea=waves??(shaking?Look.Paper:null);if(sea!=null)Waves(who,sea);
    // Both pivots sit at x 120 near the base of the body, so the tilt rocks about the feet and the
    // stretch keeps the bottom edge at y 222 still.
    var tilt=new RotateTransform(0,120,210);
    var stretch=new ScaleTransform(1,1,120,222);
    var body=new Canvas
    {RenderTransform=new TransformGroup{Children={stretch,tilt}}};
    who.Children.Add(body);
    Add(body,new Ellipse{Width=42,Height=16,Fill=lost?Grey:Feet},59,216);
    Add(body,new Ellipse{Width=42,Height=16,Fill=lost?Grey:Feet},139,216);
    // Each arm is centred on x 27 or x 213 (hence x-12 for a 24-wide ellipse) and leans outward by
    // 18 degrees about its own centre.
    foreach(var(x,a)in new[] { (27.0,18.0),(213.0,-18.0) })Add(body,new Ellipse
        {Width=24,Height=38,Fill=lost?GreyGloss:Arm,
         RenderTransform=new RotateTransform(a,12,19)},x-12,157);
    Add(body,Shape("M28,196 C28,120 66,92 120,92 C174,92 212,120 212,196 Q212,222 186,222 L54,222 Q28,222 28,196 Z",
        lost?Grey:Body),0,0);
    Add(body,new Ellipse{Width=22,Height=14,Fill=Shine,Opacity=0.35,
        RenderTransform=new RotateTransform(-32,11,7)},53,125);
    // The lamp is grey when Lost, otherwise the cap brush or Sun; rays appear only for Ringing.
    Light(body,lost?GreyGloss:cap??Sun,mood==Mood.Ringing);
    Face(body,mood);
    if(mood==Mood.Asleep)Zed(who);
    Child=box;if(!Motion)return;
    // Swings from -3.5 to 3.5 degrees in 130 ms and back, forever.
    if(shaking)tilt.BeginAnimation(RotateTransform.AngleProperty,new DoubleAnimation(-3.5,3.5,
        TimeSpan.FromMilliseconds(130)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
    // Width grows 2.5% while height shrinks 2.5% over 1.7 s and back, sharing one ease; Zed starts
    // its second mark 1.7 s after the first.
    if(mood==Mood.Asleep){
        var breath=new SineEase{EasingMode=EasingMode.EaseInOut};
        stretch.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(1,1.025,
            TimeSpan.FromMilliseconds(1700)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=breath});
        stretch.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(1,0.975,
            TimeSpan.FromMilliseconds(1700)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=breath});
    }
}
static Brush Freeze(byte r,byte g,byte b)
    {var brush=new SolidColorBrush(Color.FromRgb(r,g,b));brush.Freeze();return brush;}
/// <summary>
/// Positions are relative to the given canvas; shapes added at 0,0 carry absolute coordinates in
/// their path data.
/// </summary>
static void Add(Canvas canvas,UIElement child,double x,double y)
    {Canvas.SetLeft(child,x);Canvas.SetTop(child,y);canvas.Children.Add(child);}
static Path Shape(string data,Brush fill)=>new()
    {Data=Geometry.Parse(data),Fill=fill};
static Path Line(string data,double width,Brush color=null)=>new()
{
    Data=Geometry.Parse(data),Stroke=color??Look.Ink,StrokeThickness=width,
    StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,
    StrokeLineJoin=PenLineJoin.Round
};
// the lamp, with rays while ringing that blink every seven hundred
// milliseconds with no tween at all
static void Light(Canvas canvas,Brush color,bool ringing)
{
    Add(canvas,new Rectangle
        {Width=76,Height=15,RadiusX=5,RadiusY=5,Fill=Look.MossLight},82,84);
    // Brushes are compared by reference: only the shared Sun brush brightens to Lit while ringing,
    // and a cap brush passed in is drawn as given.
    Add(canvas,Shape("M90,86 C90,60 102,48 120,48 C138,48 150,60 150,86 Z",
        ringing&&color==Sun?Lit:color),0,0);
    Add(canvas,Line("M92,76 L148,76 M95,64 L145,64",4,
        color==Sun?Look.Amber:Look.MossLight),0,0);
    Add(canvas,new Rectangle{Width=8,Height=28,RadiusX=4,RadiusY=4,Fill=Shine,
        Opacity=.6},104,54);
    if(!ringing)return;
    var rays=Line("M84,56 L68,48 M82,74 L64,74 M104,40 L98,28 "
        +"M156,56 L172,48 M158,74 L176,74 M136,40 L142,28",6,color);
    canvas.Children.Add(rays);
    if(!Motion)return;
    // Discrete frames jump rather than fade: opacity 1 for the first 350 ms, 0.15 for the next 350
    // ms.
    var flap=new DoubleAnimationUsingKeyFrames
    {
        Duration=TimeSpan.FromMilliseconds(700),RepeatBehavior=RepeatBehavior.Forever
    };
    flap.KeyFrames.Add(new DiscreteDoubleKeyFrame(1,KeyTime.FromPercent(0)));
    flap.KeyFrames.Add(new DiscreteDoubleKeyFrame(.15,KeyTime.FromPercent(.5)));
    rays.BeginAnimation(UIElement.OpacityProperty,flap);
}
static void Waves(Canvas canvas,Brush color)
{
    // An inner pair of arcs and an outer pair that starts 0.18 s later.
    foreach(var(start,delay)in new[] { (0.0,0.0),(26.0,0.18) })
    {
        // For start 0 the arcs run y 100 to 200 at x 6 and 234 with a bulge of 20; for start 26
        // they run 79.2 to 220.8 at x -20 and 260 with a bulge of 27.8.
        double y=100-start*.8,end=200+start*.8,dip=20+start*.3;
        double cx=120-(114+start),cy=120+(114+start);
        // Invariant formatting keeps a dot as the decimal separator, which Geometry.Parse needs
        // whatever the current culture.
        var w=Line(FormattableString.Invariant(
            $"M{cx},{y} Q{cx-dip},150 {cx},{end} M{cy},{end} Q{cy+dip},150 {cy},{y}"),6,color);
        // Starts hidden so the delayed outer pair shows nothing before its BeginTime; without
        // motion both pairs stay at 0.8.
        w.Opacity=Motion?0:.8;
        canvas.Children.Add(w);
        if(!Motion)continue;
        var show=new DoubleAnimationUsingKeyFrames
        {
            Duration=TimeSpan.FromMilliseconds(700),RepeatBehavior=RepeatBehavior.Forever,
            BeginTime=TimeSpan.FromSeconds(delay)
        };
        // Fades in over the first 280 ms (40% of 700) and out over the remaining 420 ms.
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromPercent(0)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromPercent(.4)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromPercent(1)));
        w.BeginAnimation(UIElement.OpacityProperty,show);
    }
}
// Two marks, one breath apart, drifting up and off
static void Zed(Canvas canvas)
{
    foreach(var(x,y,size,delay)in new[] { (194.0,50.0,26.0,0.0),(216.0,24.0,17.0,1.7) })
    {
        // A Z drawn from its top-left corner: size 26 gives 20.8-unit sides and a 4.42-wide
        // stroke, size 17 gives 13.6 and 2.89.
        double end=size*.8;
        var mark=Line(FormattableString.Invariant($"M0,0 L{end},0 L0,{end} L{end},{end}"),
            size*.17,Look.Paper);
        var slide=new TranslateTransform();mark.RenderTransform=slide;
        Add(canvas,mark,x,y);
        if(!Motion){mark.Opacity=.8;continue;}
        var life=TimeSpan.FromMilliseconds(3400);
        var show=new DoubleAnimationUsingKeyFrames
        {
            Duration=life,RepeatBehavior=RepeatBehavior.Forever,
            BeginTime=TimeSpan.FromSeconds(delay)
        };
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromPercent(0)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromPercent(.4)));
        show.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromPercent(1)));
        // Set to 0 so the second mark stays invisible during its 1.7 s wait; until BeginTime the
        // base value is what shows.
        mark.Opacity=0;
        mark.BeginAnimation(UIElement.OpacityProperty,show);
        // Over each 3.4 s cycle the mark drifts 10 left and from 8 below to 20 above its spot,
        // then jumps back.
        slide.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(0,-10,life)
        {RepeatBehavior=RepeatBehavior.Forever,BeginTime=TimeSpan.FromSeconds(delay)});
        slide.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(8,-20,life)
        {RepeatBehavior=RepeatBehavior.Forever,BeginTime=TimeSpan.FromSeconds(delay)});
    }
}
static void Eye(Canvas canvas,double x,double y,double radius,double pupil,
    double look=0,double drop=2)
{
    Add(canvas,new Ellipse{Width=radius*2,Height=radius*2,Fill=Brushes.White},
        x-radius,y-radius);
    // nudged toward the glance and down
    Add(canvas,new Ellipse{Width=pupil*2,Height=pupil*2,Fill=Look.Ink},
        x+look*(radius-pupil-2)-pupil,y+drop-pupil);
}
static void Face(Canvas canvas,Mood mood)
{
    // Lost and any other mood fall to the default face: small eyes glancing outward and a
    // flat mouth.
    switch(mood)
    {
    case Mood.Asleep:
        Add(canvas,Line("M75,150 Q90,162 105,150 M135,150 Q150,162 165,150",7),0,0);
        Add(canvas,Line("M110,184 Q120,190 130,184",7),0,0);
        break;
    case Mood.Awake:
        // the eyes close and open again, about four seconds apart
        var awake=new Canvas();Eye(awake,90,148,18,8);Eye(awake,150,148,18,8);
        canvas.Children.Add(awake);
        Add(canvas,Line("M106,184 Q120,194 134,184",7),0,0);
        if(Motion)
        {
            // The whole eye canvas scales vertically about the eye centre line, y 148.
            var wink=new ScaleTransform(1,1,120,148);awake.RenderTransform=wink;
            var show=new DoubleAnimationUsingKeyFrames
            {Duration=TimeSpan.FromMilliseconds(4300),RepeatBehavior=RepeatBehavior.Forever};
            // Flat at 1 until 3900 ms, squeezed to 0.08 by 4000 ms, open again at 4120 ms, then
            // held until the 4300 ms cycle restarts.
            show.KeyFrames.Add(new LinearDoubleKeyFrame(1,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(3900))));
            show.KeyFrames.Add(new LinearDoubleKeyFrame(.08,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(4000))));
            show.KeyFrames.Add(new LinearDoubleKeyFrame(1,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(4120))));
            wink.BeginAnimation(ScaleTransform.ScaleYProperty,show);
        }
        break;
    case Mood.Ringing:
        // Opposite glances of ±0.15 cross the pupils slightly inward above an open mouth with a
        // tongue.
        Eye(canvas,90,148,21,10,.15);Eye(canvas,150,148,21,10,-.15);
        Add(canvas,new Ellipse{Width=48,Height=36,Fill=Look.Ink},96,170);
        Add(canvas,new Ellipse{Width=28,Height=14,Fill=Tongue},106,191);
        break;
    case Mood.Worried:
        // Eyes sit 4 lower with pupils dropped 4, under slanted brows, and the mouth bows upward
        // into a frown.
        Eye(canvas,90,152,20,9,0,4);Eye(canvas,150,152,20,9,0,4);
        Add(canvas,Line("M72,130 L100,120 M168,130 L140,120",7),0,0);
        Add(canvas,Line("M98,200 Q120,180 142,200",8),0,0);
        break;
    default:
        Eye(canvas,90,150,16,7,-.6);Eye(canvas,150,150,16,7,.6);
        Add(canvas,Line("M110,190 L130,190",7),0,0);
        break;
    }
}
}
// The hue is picked from the name, and the face from the icon when there is
// one: one disc already answers which service it is and whether it is down.
public sealed class ServiceFace:Viewbox
{
public ServiceFace(string name,bool down=false,string icon=null)
{
    FlowDirection=FlowDirection.LeftToRight;
    // Java's String.hashCode, then Euclid's remainder
    int hash=JavaHash(name??"");
    // A down service is always Coral; otherwise hash mod 4 picks the hue, e.g. "a" hashes to 97,
    // 97 mod 4 is 1, Amber.
    var fill=down?Look.Coral:(new Brush[]{Look.Sky,Look.Amber,Look.Violet,Look.Leaf})[FloorMod(hash,4)];
    // 97 / 4 truncates to 24 and 24 mod 3 is 0, so "a" is happy; a null name hashes like "" to 0,
    // Sky and happy.
    bool happy=FloorMod(hash/4,3)==0;
    var face=new Canvas{Width=44,Height=44};
    face.Children.Add(new Ellipse{Width=44,Height=44,Fill=fill});
    if(icon!=null)
    {
        // The icon path is stretched uniformly into a 22 by 22 box centred on the 44-unit disc and
        // replaces the drawn face.
        var mark=new Path{Data=Geometry.Parse(icon),Fill=Look.Ink,Width=22,Height=22,
            Stretch=Stretch.Uniform};
        Canvas.SetLeft(mark,11);Canvas.SetTop(mark,11);face.Children.Add(mark);
        if(down)
        {
            // Down with an icon adds an ink dot in the top-right corner with a Coral cross over
            // it.
            var dot=new Ellipse{Width=14,Height=14,Fill=Look.Ink};
            Canvas.SetLeft(dot,29);Canvas.SetTop(dot,1);face.Children.Add(dot);
            face.Children.Add(new Path{Data=Geometry.Parse("M33,5 L39,11 M39,5 L33,11"),
                Stroke=Look.Coral,StrokeThickness=2,StrokeStartLineCap=PenLineCap.Round,
                StrokeEndLineCap=PenLineCap.Round});
        }
        Child=face;return;
    }
    Path Line(string data)=>new()
    {Data=Geometry.Parse(data),Stroke=Look.Ink,StrokeThickness=3,
     StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};
    if(down)
    {
        Eye(15,21);Eye(29,21);
        face.Children.Add(Line("M15,31 Q22,25 29,31"));
    }
    else
    {
        if(happy)
        {
            face.Children.Add(Line("M12,21 Q16,17 20,21 M24,21 Q28,17 32,21"));
            face.Children.Add(Line("M15,29 Q22,35 29,29"));
        }
        else
        {
            Eye(15,20);Eye(29,20);
            face.Children.Add(Line("M15,29 Q22,34 29,29"));
        }
    }
    Child=face;
    void Eye(double x,double y)
    {
        var eye=new Ellipse{Width=6,Height=6,Fill=Look.Ink};
        Canvas.SetLeft(eye,x-3);Canvas.SetTop(eye,y-3);face.Children.Add(eye);
    }
}
/// <summary>
/// unchecked lets 31*h+c wrap like a Java int, so a long name gives the same, possibly negative,
/// value.
/// </summary>
static int JavaHash(string text){int h=0;foreach(char c in text)unchecked{h=31*h+c;}return h;}
/// <summary>
/// Keeps the result in 0..m-1 for negative x: -5 gives -1, then 3, then 3 for m 4.
/// </summary>
static int FloorMod(int x,int m)=>(x%m+m)%m;
}
}
