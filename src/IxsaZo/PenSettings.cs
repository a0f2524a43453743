/*
 * Holds user preferences as settable properties with their defaults, plus the reaction rule, ink
 * point and drawing item types. ApplyScale recomputes size defaults from a screen height, and
 * ApplyLanguage rewrites the stored language and known rule keywords, reporting whether anything
 * changed. DrawItem.Clone copies an item through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace IxsaZo;
public sealed class PenSettings
{
    public bool SystemMenuCursor{get;set;}=true;
    public bool Fading{get;set;}
    public bool BrandCursor{get;set;}
    public bool RememberSession{get;set;}
    public bool ScreenshotWholeDesktop{get;set;}
    public bool AskScreenshotLocation{get;set;}
    public string Color{get;set;}=StringTable.GetString116();
    public string Language{get;set;}=StringTable.GetString401();
    public string SpeechLanguage{get;set;}=StringTable.GetString230();
    public string HaloStyle{get;set;}=StringTable.GetString284();
    public string HaloColor{get;set;}=StringTable.GetString117();
    public string ClickEffect{get;set;}=StringTable.GetString282();
    public string CursorImage{get;set;}=StringTable.GetString33();
    public string ScreenshotFolder{get;set;}=StringTable.GetString33();
    public string BoardMonitor{get;set;}=StringTable.GetString50();
    public string EmojiMode{get;set;}=StringTable.GetString76();
    public double Size{get;set;}=5;
    public double TextSize{get;set;}=30;
    public double FadeSeconds{get;set;}=3;
    public double HaloSize{get;set;}=64;
    public double HaloThickness{get;set;}=5;
    public double HaloOpacity{get;set;}=.65;
    public double CursorSize{get;set;}=32;
    public double CursorOffsetX{get;set;}=16;
    public double CursorOffsetY{get;set;}=16;
    public int Microphone{get;set;}=0;
    public bool Halo{get;set;}=true;
    public bool PerToolSize{get;set;}=true;
    public bool WheelSize{get;set;}=true;
    public bool Pressure{get;set;}=true;
    public bool MultiTouch{get;set;}=true;
    public bool GhostMode{get;set;}=true;
    public bool Notifications{get;set;}=true;
    public double ToolbarX{get;set;}=24;
    public double ToolbarY{get;set;}=80;
    public double MinimizedLogoSize{get;set;}=44;
    public List<string> Library{get;set;}=new();
    /// <summary>
    /// The default list contains every table entry that the default Rules below use as a Reaction.
    /// </summary>
    public List<string> Emojis{get;set;}=new(){StringTable.GetString412(),StringTable.GetString413(),StringTable.GetString414(),StringTable.GetString415(),StringTable.GetString416(),StringTable.GetString417(),StringTable.GetString418(),StringTable.GetString419(),StringTable.GetString420(),StringTable.GetString421()};
    public Dictionary<string,double> ToolSizes{get;set;}=new();
    public int DefaultsVersion{get;set;}=0;
    public Dictionary<string,string> Hotkeys{get;set;}=new(){[StringTable.GetString422()]=StringTable.GetString423(),[StringTable.GetString35()]=StringTable.GetString424(),[StringTable.GetString102()]=StringTable.GetString425(),[StringTable.GetString400()]=StringTable.GetString426(),[StringTable.GetString53()]=StringTable.GetString427(),[StringTable.GetString56()]=StringTable.GetString428(),[StringTable.GetString57()]=StringTable.GetString429(),[StringTable.GetString58()]=StringTable.GetString430(),[StringTable.GetString60()]=StringTable.GetString431(),[StringTable.GetString61()]=StringTable.GetString432(),[StringTable.GetString62()]=StringTable.GetString433(),[StringTable.GetString54()]=StringTable.GetString434(),[StringTable.GetString55()]=StringTable.GetString435()};
    public List<ReactionRule> Rules{get;set;}=new(){new(){Keywords=StringTable.GetString407(),Reaction=StringTable.GetString412()},new(){Keywords=StringTable.GetString408(),Reaction=StringTable.GetString414()},new(){Keywords=StringTable.GetString409(),Reaction=StringTable.GetString413()},new(){Keywords=StringTable.GetString410(),Reaction=StringTable.GetString415()},new(){Keywords=StringTable.GetString411(),Reaction=StringTable.GetString421()}};
    public void ApplyScale(double screenHeight)
    {
        // scale is screenHeight/1080 clamped to 0.85–1.4, and each size is its base value times
        // scale, rounded. For a 1440-pixel screen scale is about 1.333, giving 5 for base 4, 29
        // for 22, 32 for 24, 7 for 5, text size 40 and halo size 53; a 2160-pixel screen is capped
        // at 1.4. ToolSizes is replaced outright, so earlier per-tool entries are lost, Size is
        // copied from the new dictionary, HaloThickness is fixed at 3 without scaling, and
        // DefaultsVersion becomes 1 where its initializer gives 0.
        var scale=Math.Clamp(screenHeight/1080.0,.85,1.4);ToolSizes=new(){[StringTable.GetString35()]=Math.Round(4*scale),[StringTable.GetString102()]=Math.Round(22*scale),[StringTable.GetString103()]=Math.Round(4*scale),[StringTable.GetString104()]=Math.Round(5*scale),[StringTable.GetString105()]=Math.Round(4*scale),[StringTable.GetString106()]=Math.Round(4*scale),[StringTable.GetString400()]=Math.Round(24*scale)};Size=ToolSizes[StringTable.GetString35()];TextSize=Math.Round(30*scale);HaloSize=Math.Round(40*scale);HaloThickness=3;HaloOpacity=.65;MinimizedLogoSize=44;DefaultsVersion=1;
    }
    public bool ApplyLanguage()
    {
        // changed starts true when the stored Language differs from the current table value, which
        // then replaces it.
        bool changed=Language!=StringTable.GetString401();Language=StringTable.GetString401();
        // Keywords equal to one of five table entries are swapped for the matching entry of a
        // second set of five; any other text is kept, and changed becomes true only when a swap
        // actually alters the text.
        foreach(var rule in Rules){var text=rule.Keywords==StringTable.GetString402()?StringTable.GetString407():rule.Keywords==StringTable.GetString403()?StringTable.GetString408():rule.Keywords==StringTable.GetString404()?StringTable.GetString409():rule.Keywords==StringTable.GetString405()?StringTable.GetString410():rule.Keywords==StringTable.GetString406()?StringTable.GetString411():rule.Keywords;if(text!=rule.Keywords){rule.Keywords=text;changed=true;}}
        return changed;
    }
}
public sealed class ReactionRule{public string Keywords{get;set;}=StringTable.GetString33();
    public string Reaction{get;set;}=StringTable.GetString33();
}
public sealed class InkPoint{public double X{get;set;}
    public double Y{get;set;}
    public float Pressure{get;set;}=.5f;
}
public sealed class DrawItem
{
    /// <summary>
    /// Id is serialized, so Clone keeps the original Id rather than the new GUID this initializer
    /// produces.
    /// </summary>
    public Guid Id{get;set;}=Guid.NewGuid();
    public string Kind{get;set;}=StringTable.GetString35();
    public double X{get;set;}
    public double Y{get;set;}
    public double W{get;set;}=1;
    public double H{get;set;}=1;
    public double Angle{get;set;}
    public double Opacity{get;set;}=1;
    public string Color{get;set;}=StringTable.GetString116();
    public string Text{get;set;}=StringTable.GetString33();
    public string ImagePath{get;set;}=StringTable.GetString33();
    public double Size{get;set;}=5;
    public List<InkPoint> Points{get;set;}=new();
    public bool Locked{get;set;}
    public bool Pressure { get; set; }
    public DateTime? Expires{get;set;}
    /// <summary>
    /// The JSON round trip builds new Points and InkPoint objects, so editing the clone never
    /// touches the original's lists.
    /// </summary>
    public DrawItem Clone()=>System.Text.Json.JsonSerializer.Deserialize<DrawItem>(System.Text.Json.JsonSerializer.Serialize(this))!;
    /// <summary>
    /// Cached is excluded from JSON, so it is neither saved nor copied; a clone starts with no
    /// cached drawing.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Drawing? Cached{get;set;}
}
