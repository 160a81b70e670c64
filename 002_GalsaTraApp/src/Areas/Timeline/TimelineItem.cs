/*
 * Holds one timeline entry as plain public fields: UTC timestamp, event name and class, path,
 * decision details, per-event file counters, sequence number and user id; the timeline control
 * reads TsUtc, EventName and EventClass for labels and dot colours.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

public sealed class TimelineItem
{
    public System.DateTime TsUtc;
    public string EventClass;
    public string EventName;
    public string Component;
    public string PathRel;
    public string Decision;
    public string ReasonCode;
    public string Result;
    public string Gate;
    public string GateName;
    public int CtxUploaded, CtxDownloaded, CtxDelLocal, CtxDelRemote, CtxFiles;
    public long Seq;
    public string UserId;
}
