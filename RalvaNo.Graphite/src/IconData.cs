namespace RalvaNo.Graphite;
using System.Collections.Generic; using System.Linq;
static class IconData{
 /// <summary>
 /// The icon art is missing: every name gets the same blank placeholder, a bare line that Geometry.Parse takes and that, filled and not stroked, draws nothing.
 /// </summary>
 public static readonly Dictionary<string,string> Paths=new[]{"apps","arrow_clockwise","arrow_counterclockwise","arrow_download","book_open","camera","checkmark","chevron_right","chevron_up","chip","clock","copy","database","developer_board","document_bullet_list","gauge","globe","headset","keyboard","lock_open","send","settings","sound_wave_circle","sparkle","toolbox","translate"}.ToDictionary(n=>n,n=>"M0,0L24,24");
}
