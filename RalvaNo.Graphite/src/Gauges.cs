/*
 * Self-drawn progress and status visuals for a dark theme, each painting itself in OnRender with
 * brushes and the arc and check helpers from Paint. ProgressLine keeps its clamped value in a
 * field and tweens a registered Animated property, whose AffectsRender flag repaints it on each
 * change. The other three elements hold their state in plain public fields, so setting those
 * fields does not repaint them. Their owner must ask for a new render, and advancing Time between
 * renders is what moves their rings and dots.
 */
namespace RalvaNo.Graphite;
using System; using System.Windows; using System.Windows.Media; using System.Windows.Media.Animation;
class ProgressLine:FrameworkElement{
 /// <summary>
 /// Displayed fill percentage, which may be partway through a tween; OnRender reads this rather
 /// than Value.
 /// </summary>
 public static readonly DependencyProperty AnimatedProperty=DependencyProperty.Register("Animated",typeof(double),typeof(ProgressLine),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender));
 double target;
 /// <summary>
 /// Clamps to 0..100 and ignores changes under 0.001. from is read before the old animation is
 /// cleared, so a new tween starts where the bar visibly was. The base value is set to the target
 /// first, and FillBehavior.Stop lets that value show once the 180 ms tween ends. When the element
 /// is not loaded, or system animations are off, the bar jumps straight to the new value.
 /// </summary>
 public double Value{get{return target;}set{double next=Math.Max(0,Math.Min(100,value));if(Math.Abs(next-target)<.001)return;double from=(double)GetValue(AnimatedProperty);target=next;BeginAnimation(AnimatedProperty,null);SetValue(AnimatedProperty,next);if(IsLoaded&&SystemParameters.ClientAreaAnimation)BeginAnimation(AnimatedProperty,new DoubleAnimation(from,next,TimeSpan.FromMilliseconds(180)){FillBehavior=FillBehavior.Stop});}}
 /// <summary>
 /// Cancels any running tween so the bar shows the target value at once.
 /// </summary>
 public void Snap(){BeginAnimation(AnimatedProperty,null);SetValue(AnimatedProperty,target);}
 /// <summary>
 /// Draws inside a 1px inset with fully rounded ends, and the fill width is w*Animated/100, e.g.
 /// 200*25/100 = 50. The fill's x-radius is capped at f/2 so a short fill stays a pill, and the
 /// highlight stroke is clipped to that fill shape.
 /// </summary>
 protected override void OnRender(DrawingContext d){double h=Math.Max(1,ActualHeight-2),w=Math.Max(0,ActualWidth-2),r=h/2;if(w<=0)return;var bounds=new Rect(1,1,w,h);d.DrawRoundedRectangle(Paint.Gradient("#2B363F","#253039",90),new Pen(Paint.Brush("#3B4852"),1),bounds,r,r);double f=w*(double)GetValue(AnimatedProperty)/100.0;if(f>.1){var fill=new Rect(1,1,f,h);d.DrawRoundedRectangle(Paint.Gradient("#438FFF","#1B60D6",90),null,fill,Math.Min(r,f/2),r);d.PushClip(new RectangleGeometry(fill,Math.Min(r,f/2),r));d.DrawLine(new Pen(Paint.Brush("#70A5C9FF"),.7),new Point(fill.Left+4,fill.Top+.7),new Point(Math.Max(fill.Left+4,fill.Right-4),fill.Top+.7));d.Pop();}}
}
class OrbitGauge:FrameworkElement{
 public double Value,Time;public bool Busy,Success,Failed;public double MotionScale=1;
 /// <summary>
 /// Success takes precedence over Failed, which takes precedence over progress. The progress arc
 /// covers Value percent of a turn, held between 0.16 and just under a full turn, so 50 gives π.
 /// While Busy, its start rotates 0.55 rad per unit of Time.
 /// </summary>
 protected override void OnRender(DrawingContext d){double s=Math.Min(ActualWidth,ActualHeight),r=s*.43;Point c=new Point(ActualWidth/2,ActualHeight/2);double stroke=s*.095;
  d.DrawEllipse(null,new Pen(Paint.Brush("#303D48"),stroke),c,r,r);
  if(Success){d.DrawEllipse(null,new Pen(Paint.Green,stroke*.55),c,r,r);Paint.Check(d,c,s*.65,Paint.Green,s*.035);return;}
  if(Failed){Paint.Arc(d,c,r,-Math.PI/2,Math.PI*1.7,Paint.Brush("#EB6E5A"),stroke);return;}
  if(Value>0||Busy){double span=Math.Max(.16,Math.Min(.9999,Value/100))*Math.PI*2,start=-Math.PI/2+(Busy?Time*.55:0);Paint.Arc(d,c,r,start,span,Paint.Blue,stroke);if(Busy)Paint.Arc(d,c,r,start+span*.10,Math.Min(span*.16,.35),Paint.Brush("#B2D2FF"),stroke*.32);}
 }
}
class StagePath:FrameworkElement{
 string[] labels={"Подготовка","Загрузка","Проверка","Установка","Готово"};
 public int Active=-1;public double Time,Scale=1;public bool Complete,Failed,Paused;
 /// <summary>
 /// Five stations sit evenly between 44*Scale margins, e.g. width 1000 at Scale 1 gives x from 44
 /// to 956 in steps of 228. Stations below Active, or all of them when Complete, count as done, and
 /// station Active is the current one. The connector leading into the current station carries two
 /// dots half a cycle apart.
 /// </summary>
 protected override void OnRender(DrawingContext d){double x1=44*Scale,x5=ActualWidth-44*Scale,step=(x5-x1)/4,mid=46*Scale,dot=18*Scale;
  for(int i=0;i<4;i++){double l=x1+i*step+dot+3*Scale,r=x1+(i+1)*step-dot-3*Scale;bool done=Complete||i<Active;d.DrawLine(new Pen(Paint.Brush("#5A6878"),1.8*Scale),new Point(l,mid),new Point(r,mid));if(done){d.PushOpacity(.12);d.DrawLine(new Pen(Paint.Blue,7*Scale),new Point(l,mid),new Point(r,mid));d.Pop();d.DrawLine(new Pen(Paint.Brush("#68A3FF"),2*Scale),new Point(l,mid),new Point(r,mid));}
   if(!Complete&&!Failed&&i==Active-1){for(int p=0;p<2;p++){double u=(Time*.64+p*.5)%1,px=l+(r-l)*u;for(int glow=4;glow>=1;glow--){d.PushOpacity(.035);d.DrawEllipse(Paint.Blue,null,new Point(px,mid),glow*3*Scale,glow*3*Scale);d.Pop();}d.DrawEllipse(Paint.Blue,null,new Point(px,mid),3.5*Scale,3.5*Scale);d.DrawEllipse(Brushes.White,null,new Point(px,mid),1.5*Scale,1.5*Scale);}}}
  for(int i=0;i<5;i++){bool done=Complete||i<Active,current=!Complete&&i==Active;Point c=new Point(x1+i*step,mid);Brush fill=done?Paint.Green:current?Paint.Blue:Paint.Brush("#6C7C8D");if(done||current)for(int glow=3;glow>=1;glow--){d.PushOpacity(.035);d.DrawEllipse(fill,null,c,dot+glow*5*Scale,dot+glow*5*Scale);d.Pop();}d.DrawEllipse(done?Paint.Brush("#153A25"):Paint.Brush("#111A20"),new Pen(fill,1.9*Scale),c,dot,dot);
   if(done)Paint.Check(d,c,dot*1.25,Paint.Green,2.3*Scale);else if(current){d.DrawEllipse(Brushes.White,null,c,6*Scale,6*Scale);if(!Failed){Paint.Arc(d,c,dot+4*Scale,Time*2.3,Math.PI*1.15,Paint.Blue,1.4*Scale);Paint.Arc(d,c,dot+6*Scale,-Time*.8+.2,.35,Paint.Brush("#A4CCFF"),.8*Scale);}}else{var n=Text((i+1).ToString(),18*Scale,Paint.Muted,false);d.DrawText(n,new Point(c.X-n.Width/2,c.Y-n.Height/2));}
   var t=Text(labels[i],16*Scale,Paint.Ink,current);d.DrawText(t,new Point(c.X-t.Width/2,mid+32*Scale));}}
 static FormattedText Text(string s,double size,Brush b,bool bold){return new FormattedText(s,System.Globalization.CultureInfo.GetCultureInfo("ru-RU"),FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,b,1);}
}
class StatusBadge:FrameworkElement{
 public Status State;public double Time;
 /// <summary>
 /// Success, Active and Error each get their own glyph, and any other state draws a plain muted
 /// ring.
 /// </summary>
 protected override void OnRender(DrawingContext d){double s=Math.Min(ActualHeight,ActualWidth),r=s*.43;Point c=new Point(ActualWidth/2,ActualHeight/2);
  if(State==Status.Success){d.DrawEllipse(Paint.Green,null,c,r,r);Paint.Check(d,c,s*.8,Paint.Brush("#0C3A24"),Math.Max(1.5,s*.07));}
  else if(State==Status.Active){d.DrawEllipse(null,new Pen(Paint.Brush("#4C5965"),s*.09),c,r,r);Paint.Arc(d,c,r,Time*3.1,Math.PI*1.3,Paint.Blue,s*.09);}
  else if(State==Status.Error){d.DrawEllipse(Paint.Brush("#EF6875"),null,c,r,r);var p=new Pen(Paint.Brush("#35141C"),Math.Max(1.5,s*.08)){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};double o=s*.17;d.DrawLine(p,new Point(c.X-o,c.Y-o),new Point(c.X+o,c.Y+o));d.DrawLine(p,new Point(c.X+o,c.Y-o),new Point(c.X-o,c.Y+o));}
  else d.DrawEllipse(null,new Pen(State==Status.Error?Paint.Brush("#F08070"):Paint.Muted,1.5),c,r,r);
 }
}
