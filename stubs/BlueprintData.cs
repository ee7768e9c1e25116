// Stand-in for the game's blueprint data (BlueprintData, BlueprintBuilding, BlueprintArea,
// BlueprintDataIOError), which no registry serves. Its string format is this stand-in's own:
// Base64 of UTF-8 text; the short description on the first line; then "A index tropicAnchor" per
// area and, per building, "B index areaIndex x y z x2 y2 z2 yaw pitch tilt itemId modelIndex
// filterId recipeId input output parameters", where input and output are the linked building's place
// in buildings (-1 for none) and parameters are comma-separated ("-" for none).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

public enum BlueprintDataIOError { OK, NotBase64, Malformed }

public class BlueprintBuilding
{
    public int index, areaIndex;
    public float localOffset_x, localOffset_y, localOffset_z, localOffset_x2, localOffset_y2, localOffset_z2;
    public float yaw, pitch, tilt;
    public short itemId, modelIndex;
    public int filterId, recipeId;
    public int[] parameters;
    public BlueprintBuilding inputObj, outputObj;
    internal BlueprintBuilding Copy() => (BlueprintBuilding)MemberwiseClone();
}

public class BlueprintArea
{
    public int index, tropicAnchor;
}

public class BlueprintData
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string shortDesc = "";
    public BlueprintArea[] areas = new BlueprintArea[0];
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];

    public static BlueprintData CreateNew() => new BlueprintData();

    /// <summary>Reads a string made by ToBase64String; on an error this blueprint is left as it was.</summary>
    public BlueprintDataIOError FromBase64String(string str)
    {
        string text;
        try { text = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(str)); }
        catch (FormatException) { return BlueprintDataIOError.NotBase64; }
        catch (ArgumentException) { return BlueprintDataIOError.Malformed; }

        var lines = text.Split('\n');
        var newAreas = new List<BlueprintArea>();
        var rows = new List<string[]>();
        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0) continue;
            var f = line.Split(' ');
            if (f[0] == "A" && f.Length == 3 && int.TryParse(f[1], NumberStyles.Integer, Inv, out int ai) && int.TryParse(f[2], NumberStyles.Integer, Inv, out int ta))
                newAreas.Add(new BlueprintArea { index = ai, tropicAnchor = ta });
            else if (f[0] == "B" && f.Length == 19) rows.Add(f);
            else return BlueprintDataIOError.Malformed;
        }
        var newBuildings = rows.Select(_ => new BlueprintBuilding()).ToArray();
        try
        {
            for (int i = 0; i < rows.Count; i++)
            {
                var f = rows[i];
                var b = newBuildings[i];
                b.index = int.Parse(f[1], Inv); b.areaIndex = int.Parse(f[2], Inv);
                b.localOffset_x = F(f[3]); b.localOffset_y = F(f[4]); b.localOffset_z = F(f[5]);
                b.localOffset_x2 = F(f[6]); b.localOffset_y2 = F(f[7]); b.localOffset_z2 = F(f[8]);
                b.yaw = F(f[9]); b.pitch = F(f[10]); b.tilt = F(f[11]);
                b.itemId = short.Parse(f[12], Inv); b.modelIndex = short.Parse(f[13], Inv);
                b.filterId = int.Parse(f[14], Inv); b.recipeId = int.Parse(f[15], Inv);
                b.inputObj = Link(f[16], newBuildings); b.outputObj = Link(f[17], newBuildings);
                b.parameters = f[18] == "-" ? null : f[18].Length == 0 ? new int[0] : f[18].Split(',').Select(p => int.Parse(p, Inv)).ToArray();
            }
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
        { return BlueprintDataIOError.Malformed; }

        shortDesc = lines[0];
        areas = newAreas.ToArray();
        buildings = newBuildings;
        return BlueprintDataIOError.OK;
    }

    private static float F(string s) => float.Parse(s, NumberStyles.Float, Inv);
    private static BlueprintBuilding Link(string s, BlueprintBuilding[] all) { int i = int.Parse(s, Inv); return i < 0 ? null : all[i]; }

    public string ToBase64String()
    {
        var place = new Dictionary<BlueprintBuilding, int>();
        for (int i = 0; i < buildings.Length; i++) place[buildings[i]] = i;
        int LinkOf(BlueprintBuilding b) => b != null && place.TryGetValue(b, out int i) ? i : -1;
        string R(float f) => f.ToString("R", Inv);

        var sb = new StringBuilder(shortDesc).Append('\n');
        foreach (var a in areas) sb.Append("A ").Append(a.index.ToString(Inv)).Append(' ').Append(a.tropicAnchor.ToString(Inv)).Append('\n');
        foreach (var b in buildings)
            sb.Append(string.Join(" ", "B", b.index.ToString(Inv), b.areaIndex.ToString(Inv),
                R(b.localOffset_x), R(b.localOffset_y), R(b.localOffset_z), R(b.localOffset_x2), R(b.localOffset_y2), R(b.localOffset_z2),
                R(b.yaw), R(b.pitch), R(b.tilt), b.itemId.ToString(Inv), b.modelIndex.ToString(Inv), b.filterId.ToString(Inv), b.recipeId.ToString(Inv),
                LinkOf(b.inputObj).ToString(Inv), LinkOf(b.outputObj).ToString(Inv),
                b.parameters == null ? "-" : string.Join(",", b.parameters.Select(p => p.ToString(Inv))))).Append('\n');
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>A deep copy: new buildings and areas, links pointing inside the copy.</summary>
    public BlueprintData Clone()
    {
        var map = new Dictionary<BlueprintBuilding, BlueprintBuilding>();
        foreach (var b in buildings)
        {
            var c = b.Copy();
            c.parameters = (int[])b.parameters?.Clone();
            map[b] = c;
        }
        foreach (var c in map.Values)
        {
            c.inputObj = c.inputObj != null && map.TryGetValue(c.inputObj, out var i) ? i : null;
            c.outputObj = c.outputObj != null && map.TryGetValue(c.outputObj, out var o) ? o : null;
        }
        return new BlueprintData
        {
            shortDesc = shortDesc,
            areas = areas.Select(a => new BlueprintArea { index = a.index, tropicAnchor = a.tropicAnchor }).ToArray(),
            buildings = buildings.Select(b => map[b]).ToArray()
        };
    }

    /// <summary>Clears every link to a building that is no longer in buildings.</summary>
    public void CheckBuildingData()
    {
        var present = new HashSet<BlueprintBuilding>(buildings);
        foreach (var b in buildings)
        {
            if (b.inputObj != null && !present.Contains(b.inputObj)) b.inputObj = null;
            if (b.outputObj != null && !present.Contains(b.outputObj)) b.outputObj = null;
        }
    }
}
