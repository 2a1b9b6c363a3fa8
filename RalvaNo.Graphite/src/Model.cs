namespace RalvaNo.Graphite;
using System;
/// <summary>
/// Pending is the state of a line that LiveFrontend.Consume can't place; StatusBadge draws it as a plain ring.
/// </summary>
enum Status{Pending,Active,Success,Error}
/// <summary>
/// The demo starts in Waiting, which UpdateState shows as the licence check.
/// </summary>
enum Phase{Waiting,Ready,Prepare,Download,Verify,Install,Complete,Error}
class EventItem{
 public string Category,Title,Detail;public Status State;public readonly DateTime At=DateTime.Now;
 /// <summary>
 /// One journal line, as CopyJournal copies and ExportLog saves it: time, state, category, title and detail.
 /// </summary>
 public override string ToString(){return At.ToString("HH:mm:ss")+" ["+State+"] "+Category+" · "+Title+(string.IsNullOrEmpty(Detail)?"":" · "+Detail);}
}
