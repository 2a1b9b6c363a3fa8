/*
 * Shared frozen brushes and drawing helpers for the gauge controls: colour parsing, gradients, a
 * glow effect, round-capped arcs and a check mark.
 */
namespace RalvaNo.Graphite;
using System; using System.Windows; using System.Windows.Media;
static class Paint{
 public static readonly Brush Ink=Brush("#F2F4F6"),Muted=Brush("#B4C1CE"),Blue=Brush("#2D7FFF"),Green=Brush("#46F184"),Line=Brush("#2B3740");
 /// <summary>
 /// Parses a hex colour and freezes the brush so it cannot change and can be shared; a malformed
 /// string throws.
 /// </summary>
 public static SolidColorBrush Brush(string h){var b=(SolidColorBrush)new BrushConverter().ConvertFromString(h);b.Freeze();return b;}
 public static LinearGradientBrush Gradient(string a,string b,double angle=90){var g=new LinearGradientBrush((Color)ColorConverter.ConvertFromString(a),(Color)ColorConverter.ConvertFromString(b),angle);g.Freeze();return g;}
 public static System.Windows.Media.Effects.DropShadowEffect Glow(Color color,double blur,double opacity){return new System.Windows.Media.Effects.DropShadowEffect{Color=color,BlurRadius=blur,Opacity=opacity,ShadowDepth=0};}
 /// <summary>
 /// Angles are radians from the positive x axis and run clockwise on screen, so -π/2 is the top.
 /// len is capped just under a full turn, because an arc whose end equals its start draws nothing.
 /// The large-arc flag is needed once len exceeds π.
 /// </summary>
 public static void Arc(DrawingContext d,Point c,double r,double start,double len,Brush color,double stroke){len=Math.Min(Math.PI*1.9999,len);var g=new StreamGeometry();using(var x=g.Open()){x.BeginFigure(new Point(c.X+r*Math.Cos(start),c.Y+r*Math.Sin(start)),false,false);x.ArcTo(new Point(c.X+r*Math.Cos(start+len),c.Y+r*Math.Sin(start+len)),new Size(r,r),0,len>Math.PI,SweepDirection.Clockwise,true,false);}
  g.Freeze();d.DrawGeometry(null,new Pen(color,stroke){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},g);}
 public static void Check(DrawingContext d,Point c,double s,Brush brush,double stroke){var g=new StreamGeometry();using(var x=g.Open()){x.BeginFigure(new Point(c.X-s*.28,c.Y),false,false);x.LineTo(new Point(c.X-s*.07,c.Y+s*.21),true,false);x.LineTo(new Point(c.X+s*.32,c.Y-s*.25),true,false);}d.DrawGeometry(null,new Pen(brush,stroke){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},g);}
}
