/*
 * Drives the belt merge and the production analysis through the host's buttons and settings, then
 * checks the blueprint written back to the clipboard and the lines the window shows. The belt
 * tests build linked straight runs with Chain or per-cell runs, merge them, and read the resulting
 * segments' start and end X through Ends. The analysis test mixes a belt, a sorter and assemblers,
 * then checks per-recipe rates under each proliferator level.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Belt merge, belt detection and the production analysis.</summary>
public class BeltAndAnalysisTests : HostTest
{
    /// <summary>
    /// Flattens start X and end X of every building in blueprint order, so a run along X reads as
    /// consecutive [start, end] pairs.
    /// </summary>
    private static float[] Ends(BlueprintData bp) => bp.buildings.SelectMany(b => new[] { b.localOffset_x, b.localOffset_x2 }).ToArray();

    [Fact]
    public void StraightChainBecomesFewestSegmentsWithinLatitudeLimit()
    {
        // Ten belts of length 1 from 0 to 10 at the equator and height 0: six pieces of 1.5 cover
        // 0..9 and a last piece covers 9..10, giving 10 → 7.
        var host = Loaded(Bp(Chain(10, 1f)));
        host.Do("click 传送带最长化");
        Assert.Equal("传送带最长化完成：10 段 → 7 段，省下 3 段带子（按纬度/高度自适应）；确认无误后请点\"写回剪贴板\"", Status);
        var bp = Current(host);
        Assert.Equal(new[] { 0f, 1.5f, 1.5f, 3f, 3f, 4.5f, 4.5f, 6f, 6f, 7.5f, 7.5f, 9f, 9f, 10f }, Ends(bp));
        // Each new segment feeds the next, so the merged run stays linked in order.
        for (int i = 0; i + 1 < 7; i++) Assert.Same(bp.buildings[i + 1], bp.buildings[i].outputObj);
    }

    [Fact]
    public void LimitNarrowsTowardsThePolesAtHeight()
    {
        var belts = Chain(10, 1f);
        foreach (var b in belts) b.localOffset_z = b.localOffset_z2 = 20;
        var bp = Bp(belts);
        var host = Loaded(bp);
        host.Do("click 传送带最长化");
        Assert.Equal(7, Current(host).buildings.Length);
        // Moving the area's tropic anchor to 250 takes it away from the equator, and at height 20
        // the limit falls below 2, so no two belts merge. The host is reloaded because Loaded
        // serializes the changed blueprint again.
        bp.areas[0].tropicAnchor = 250;
        host = Loaded(bp);
        host.Do("click 传送带最长化");
        Assert.StartsWith("传送带最长化完成：10 段 → 10 段", Status);
    }

    [Fact]
    public void FixedLimitIsUsedWhenAutoFitIsOff()
    {
        var host = Loaded(Bp(Chain(10, 1f)));
        host.Do("set 传送带 按纬度自动适配上限 = false");
        host.Do("set 传送带 单段最大长度 = 3");
        host.Do("click 传送带最长化");
        // With a fixed limit of 3, the ten-unit run becomes four equal pieces of 2.5.
        Assert.Equal(new[] { 0f, 2.5f, 2.5f, 5f, 5f, 7.5f, 7.5f, 10f }, Ends(Current(host)));
    }

    [Fact]
    public void LongestBeltAlreadyThereCapsTheLimit()
    {
        var belts = Chain(4, 1f);
        // The first belt now runs from -0.2 to 1, so it is 1.2 long and caps the limit at 1.2. Any
        // two merged belts would be at least 2 long, so all four stay.
        belts[0].localOffset_x = -0.2f;
        var host = Loaded(Bp(belts));
        host.Do("click 传送带最长化");
        Assert.EndsWith("（按探测上限 1.2000）；确认无误后请点\"写回剪贴板\"", Status);
        Assert.Equal(4, Current(host).buildings.Length);
    }

    [Fact]
    public void ChainIsLaidFromItsHeadCutAtBendsAndRelinked()
    {
        var b = Chain(4, 1f);
        // The belts are listed out of order, yet the run is laid from its head through the links.
        var host = Loaded(Bp(b[2], b[0], b[1], b[3]));
        host.Do("click 传送带最长化");
        Assert.Equal(new[] { 0f, 1.5f, 1.5f, 3f, 3f, 4f }, Ends(Current(host)));

        // a belt turning into the head, one turning away at the tail, a sorter onto a middle belt
        b = Chain(4, 1f);
        var up = Bld(2001, 1, 0, -1, 0, 0);
        var down = Bld(2001, 1, 4, 0, 4, 1);
        var sorter = Bld(2011, 11, 2, 1, 2, 1);
        (up.outputObj, b[0].inputObj, b[3].outputObj, down.inputObj, sorter.outputObj) = (b[0], up, down, b[3], b[2]);
        host = Loaded(Bp(b.Append(up).Append(down).Append(sorter).ToArray()));
        host.Do("click 传送带最长化");
        var bp = Current(host);
        // In the output the sorter comes first, then the three new segments, then up and down. The
        // turning belts are not merged into the run.
        Assert.Equal(new[] { 2f, 2f, 0f, 1.5f, 1.5f, 3f, 3f, 4f, 0f, 0f, 4f, 4f }, Ends(bp));
        Assert.Same(bp.buildings[1], bp.buildings[4].outputObj);
        Assert.Same(bp.buildings[3], bp.buildings[5].inputObj);
        // The sorter dropped onto x = 2 now feeds index 2, the segment from 1.5 to 3 that covers
        // that point.
        Assert.Same(bp.buildings[2], bp.buildings[0].outputObj);
    }

    [Fact]
    public void PerCellRunKeepsItsEndsAndTheCellLinkedOutside()
    {
        // Per-cell belts: each has the same start and end, at x = 0, 0.5 … 5.
        BlueprintBuilding[] Cells() => Enumerable.Range(0, 11).Select(i => Bld(2001, 1, i * 0.5f, 0, i * 0.5f, 0)).ToArray();
        var cells = Cells();
        for (int i = 0; i + 1 < 11; i++) { cells[i].outputObj = cells[i + 1]; cells[i + 1].inputObj = cells[i]; }
        var branch = Bld(2001, 1, 2.5f, 0.5f, 2.5f, 0.5f);
        branch.yaw = 90;
        cells[5].outputObj = branch;
        branch.inputObj = cells[5];
        var host = Loaded(Bp(cells.Append(branch).ToArray()));
        host.Do("click 传送带最长化");
        Assert.StartsWith("传送带最长化完成：12 段 → 6 段", Status);
        var bp = Current(host);
        // The run's two ends and the cell at 2.5 that feeds the branch are kept. The gaps between
        // them are filled at even 1.25 spacing, and the branch comes last.
        Assert.Equal(new[] { 0f, 1.25f, 2.5f, 3.75f, 5f, 2.5f }, bp.buildings.Select(x => x.localOffset_x));
        Assert.Same(bp.buildings[2], bp.buildings[5].inputObj);
        Assert.Same(bp.buildings[4], bp.buildings[3].outputObj);

        // a run flowing towards -X keeps its flow, and the cell a sorter puts onto
        cells = Cells();
        for (int i = 0; i + 1 < 11; i++) { cells[i + 1].outputObj = cells[i]; cells[i].inputObj = cells[i + 1]; }
        var sorter = Bld(2011, 11, 2, 1, 2, 1);
        sorter.outputObj = cells[4];
        host = Loaded(Bp(cells.Append(sorter).ToArray()));
        host.Do("click 传送带最长化");
        bp = Current(host);
        // The run flows from 5 down to 0, the sorter comes first, and the cell at x = 2 that it
        // feeds is kept. The gaps are 1.5 above that cell and 1 below it.
        Assert.Equal(new[] { 2f, 5f, 3.5f, 2f, 1f, 0f }, bp.buildings.Select(x => x.localOffset_x));
        Assert.Same(bp.buildings[2], bp.buildings[1].outputObj);
        Assert.Same(bp.buildings[3], bp.buildings[0].outputObj);

        host = Loaded(Bp(Assembler(2303, 2, 0)));
        host.Do("click 传送带最长化");
        Assert.Equal("蓝图中没有传送带（ itemId=2001 ）", Status);
    }

    [Fact]
    public void BeltsAreDetectedAfterEveryReadAndTheItemsLogged()
    {
        Loaded(Bp(Chain(2, 1f)));
        AssertShows("探测到传送带 2 段，长度 1.0000 ~ 1.0000（其中首尾重合 0 段）");
        Loaded(Bp(Bld(2003, 3, 0, 0, 0, 0), Bld(2003, 3, 0.5f, 0, 0.5f, 0)));
        AssertShows("探测到传送带 2 段（逐格存储，方向由朝向决定）");

        var log = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(log);
        // Console output is captured to check the diagnostic line, and restored in finally even if
        // the read throws.
        try { Loaded(Bp(Assembler(2303, 2, 0), Assembler(2303, 2, 0))); }
        finally { Console.SetOut(stdout); }
        AssertShows("未探测到传送带；蓝图物品ID分布: 2303×2");
        Assert.Contains("[蓝图诊断] itemId=2303 × 2，modelIndex=21，isBelt=False", log.ToString());
    }

    [Fact]
    public void AnalysisCountsMachinesPerRecipeAndProliferatorCycles()
    {
        var host = Loaded(Bp(Bld(2001, 1, 0, 0, 1, 0), Bld(2012, 12, 0, 1, 0, 1),
            Assembler(2303, 2, 1), Assembler(2303, 2, 0), Assembler(2305, 1, 0), Assembler(2303, 99, 0)));
        host.Do("click 产线分析");
        // 90 per minute of demand over one belt I's 360 per minute gives the 0.25 belts. The
        // recipe-99 assembler adds nothing to the counts.
        AssertShows("◆ 传送带：传送带 I × 1，单带带宽 360/min", "◆ 分拣器：× 1，单个约 3.0/s，合计搬运上限 180/min",
            "◇ 齿轮 × 2 台：每分钟 90.0 轮", "总产出 铁块(1101)：90.0/min", "总消耗 铁块(1101)：90.0/min", "供给需要 ≈ 0.25 条满带（传送带 I）");

        host.Do("click 无");
        host.Do("click MK1");
        host.Do("click MK2");
        // The three clicks leave MK3 selected. With +100%, the extra-output smelter turns 90 ore
        // per minute into 180 iron ingots.
        AssertShows("◆ 增产剂按 MK3 计算（加成 +100%），策略取自蓝图机器设置", "◇ 齿轮 × 2 台［加速生产］：每分钟 180.0 轮",
            "◇ 铁块 × 1 台［额外产出］：每分钟 90.0 轮", "总产出 铁块(1101)：180.0/min", "总消耗 铁矿(1001)：90.0/min");
        host.Do("click MK3");
        // A click on MK3 brings the level back to none.
        AssertShows("[无]");

        host = Loaded(Bp(Assembler(2303, 0, 0)));
        host.Do("click 产线分析");
        AssertShows("蓝图里没有可分析的配方机器");
    }
}
