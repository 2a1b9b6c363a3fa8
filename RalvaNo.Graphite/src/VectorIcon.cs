/*
 * Shows a named path from IconData as a fixed-size icon that takes no focus or clicks.
 */
namespace RalvaNo.Graphite;
using System; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Media; using System.Windows.Shapes;
class VectorIcon:ContentControl{
 /// <summary>
 /// An unknown name throws rather than showing nothing. The path's fill is bound to Foreground, so
 /// setting Foreground recolours the icon.
 /// </summary>
 public VectorIcon(string name,double size){Width=Height=size;Foreground=Paint.Ink;Focusable=false;IsHitTestVisible=false;string s;if(!IconData.Paths.TryGetValue(name,out s))throw new ArgumentException("Unknown icon: "+name);var p=new Path{Data=Geometry.Parse(s),Stretch=Stretch.Uniform};p.SetBinding(Shape.FillProperty,new Binding("Foreground"){Source=this});Content=p;HorizontalContentAlignment=HorizontalAlignment.Stretch;VerticalContentAlignment=VerticalAlignment.Stretch;}
}
