using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine's state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example host in a fresh working folder, as a player would, and reads the window.</summary>
public abstract class HostTest
{
    protected const string ConfigPath = "BepInEx/config/dsp.velmerix.blueprinttools.cfg";

    protected static Host Start(bool openPanel = true, string config = null)
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("bpt").FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        return new Host(openPanel);
    }

    protected static string Status => Headless.WindowLines[^1];
    protected static bool WindowOpen => Headless.WindowTitle != null;
    protected static void AssertShows(params string[] texts)
    {
        foreach (var text in texts) Assert.Contains(Headless.WindowLines, l => l.Contains(text));
    }

    /// <summary>Opens the window and reads the blueprint from the clipboard.</summary>
    protected static Host Loaded(BlueprintData bp)
    {
        var host = Start();
        host.Do("key LeftAlt Alpha4");
        GUIUtility.systemCopyBuffer = bp.ToBase64String();
        host.Do("click 从剪贴板读取蓝图");
        return host;
    }

    /// <summary>The working blueprint, as written back to the clipboard.</summary>
    protected static BlueprintData Current(Host host)
    {
        host.Do("click 写回剪贴板");
        var bp = BlueprintData.CreateNew();
        Assert.Equal(BlueprintDataIOError.OK, bp.FromBase64String(GUIUtility.systemCopyBuffer));
        return bp;
    }

    protected static BlueprintBuilding Bld(short item, short model, float x, float y, float x2, float y2, float z = 0, int recipe = 0, int[] parameters = null)
        => new BlueprintBuilding { itemId = item, modelIndex = model, localOffset_x = x, localOffset_y = y, localOffset_z = z,
            localOffset_x2 = x2, localOffset_y2 = y2, localOffset_z2 = z, recipeId = recipe, parameters = parameters };

    protected static float[] Offsets(BlueprintBuilding b)
        => new[] { b.localOffset_x, b.localOffset_y, b.localOffset_z, b.localOffset_x2, b.localOffset_y2, b.localOffset_z2 };

    /// <summary>n belts of item 2001, each len long, end to end along X from 0, linked in order.</summary>
    protected static BlueprintBuilding[] Chain(int n, float len)
    {
        var belts = Enumerable.Range(0, n).Select(i => Bld(2001, 1, i * len, 0, (i + 1) * len, 0)).ToArray();
        for (int i = 0; i + 1 < n; i++) { belts[i].outputObj = belts[i + 1]; belts[i + 1].inputObj = belts[i]; }
        return belts;
    }

    /// <summary>A blueprint of one area at the equator.</summary>
    protected static BlueprintData Bp(params BlueprintBuilding[] buildings)
    {
        var bp = BlueprintData.CreateNew();
        bp.shortDesc = "t";
        bp.areas = new[] { new BlueprintArea { index = 0, tropicAnchor = 0 } };
        bp.buildings = buildings;
        for (int i = 0; i < buildings.Length; i++) buildings[i].index = i;
        return bp;
    }

    protected static BlueprintBuilding Assembler(short item, int recipe, int speedUp) => Bld(item, (short)LDB.items.Select(item).ModelIndex, 0, 3, 0, 3, 0, recipe, new[] { speedUp });
}
