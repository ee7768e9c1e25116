/*
 * Checks the read, write-back and restore buttons and each edit job, by typing into the window's
 * fields, clicking, and decoding what is written back. The tests also cover the statuses shown for
 * empty, undecodable, malformed and non-numeric input, and for too many buildings.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>Reading, writing back, restoring, and the offset, stack, scale/rotate and replace edits.</summary>
public class EditJobsTests : HostTest
{
    /// <summary>
    /// Suffix that each successful edit's status ends with.
    /// </summary>
    private const string Confirm = "；确认无误后请点\"写回剪贴板\"";

    [Fact]
    public void ReadTakesGoodStringAndRefusesEmptyOrBadOnes()
    {
        var host = Loaded(Bp(Chain(2, 1f)));
        Assert.Equal("从剪贴板读取成功", Status);
        Assert.Equal("已载入：t | 建筑 2 个", Headless.WindowLines[0]);
        AssertShows("探测到传送带 2 段");

        host.Do("clip");
        host.Do("click 从剪贴板读取蓝图");
        Assert.Equal("剪贴板为空", Status);

        host.Do("clip not a blueprint!");
        host.Do("click 从剪贴板读取蓝图");
        Assert.Equal("读取失败：NotBase64", Status);
        // Valid Base64 whose content does not parse reports Malformed instead of NotBase64.
        host.Do("clip " + Convert.ToBase64String(Encoding.UTF8.GetBytes("t\nB 1 2\n")));
        host.Do("click 从剪贴板读取蓝图");
        Assert.Equal("读取失败：Malformed", Status);
        // A failed read also drops the loaded blueprint, so write-back then has nothing to write.
        Assert.Equal("(未载入蓝图)", Headless.WindowLines[0]);
        host.Do("click 写回剪贴板");
        Assert.Equal("没有蓝图可写回", Status);
    }

    [Fact]
    public void WriteBackPutsWorkingBlueprintOnClipboard()
    {
        var host = Loaded(Bp(Chain(3, 1f)));
        // The clipboard is blanked, so the blueprint Current decodes can only come from the
        // write-back.
        GUIUtility.systemCopyBuffer = "";
        var bp = Current(host);
        Assert.Equal("已写回剪贴板（建筑 3 个）", Status);
        Assert.Same(bp.buildings[1], bp.buildings[0].outputObj);
    }

    [Fact]
    public void RestorePutsTheBlueprintAsReadBack()
    {
        var host = Start();
        host.Do("key LeftAlt Alpha4");
        host.Do("click 还原原始蓝图（放回剪贴板）");
        Assert.Equal("没有可还原的原始蓝图（请先读取）", Status);

        host = Loaded(Bp(Chain(2, 1f)));
        host.Do("type X 偏移 = 3");
        host.Do("click 偏移（净偏移 = 偏移量 × 数量）");
        host.Do("click 还原原始蓝图（放回剪贴板）");
        Assert.Equal("已还原原始蓝图并放回剪贴板", Status);
        Assert.Equal("已还原原始蓝图 | 建筑 2 个", Headless.WindowLines[0]);
        var bp = BlueprintData.CreateNew();
        // The clipboard holds the blueprint as first read, so the offset of 3 is gone.
        bp.FromBase64String(GUIUtility.systemCopyBuffer);
        Assert.Equal(0f, bp.buildings[0].localOffset_x);
    }

    [Fact]
    public void OffsetMovesBothEndsByOffsetTimesCount()
    {
        var host = Loaded(Bp(Bld(2303, 21, 1, 2, 1, 2, 3)));
        host.Do("type X 偏移 = 0.5");
        host.Do("type 重复数量 = 3");
        host.Do("type Z 偏移(高度) = -1");
        host.Do("click 偏移（净偏移 = 偏移量 × 数量）");
        Assert.Equal("坐标偏移完成：(0.5000, 0.0000, -1.0000) × 3" + Confirm, Status);
        // The start and the end were both (1, 2, 3); (0.5, 0, -1) × 3 adds (1.5, 0, -3), giving
        // (2.5, 2, 0).
        Assert.Equal(new[] { 2.5f, 2f, 0f, 2.5f, 2f, 0f }, Offsets(Current(host).buildings[0]));

        host.Do("type 重复数量 = 0");
        host.Do("click 偏移（净偏移 = 偏移量 × 数量）");
        // A count of 0 still moves by one offset: 2.5 + 0.5 = 3.
        Assert.Equal(3f, Current(host).buildings[0].localOffset_x);

        host.Do("type Y 偏移 = abc");
        host.Do("click 偏移（净偏移 = 偏移量 × 数量）");
        Assert.Equal("输入格式错误（数值需为合法数字，数量需为整数）", Status);
        host.Do("click 重置 1");
        // The reset button returns the offsets to 0 and the count to 1.
        AssertShows("X 偏移  {0.0000}  Y 偏移  {0.0000}");
        AssertShows("Z 偏移(高度)  {0.0000}  重复数量  {1}");
    }

    [Fact]
    public void StackAddsRaisedLayersAndRefusesTooManyBuildings()
    {
        var host = Loaded(Bp(Chain(2, 1f)));
        host.Do("type 叠加层数 = 3");
        host.Do("click 垂直叠加建筑层数");
        Assert.Equal("垂直叠加完成：3 层 × 层高 10.0000，共 6 个建筑" + Confirm, Status);
        var bp = Current(host);
        // The copies are renumbered 0 to 5 in layer order.
        Assert.Equal(Enumerable.Range(0, 6), bp.buildings.Select(b => b.index));
        Assert.Equal(new[] { 0f, 0f, 10f, 10f, 20f, 20f }, bp.buildings.Select(b => b.localOffset_z2));
        // Links are copied within each layer, so the top layer's first belt feeds its second.
        Assert.Same(bp.buildings[5], bp.buildings[4].outputObj);

        host = Loaded(Bp(Enumerable.Range(0, 5001).Select(i => Bld(2303, 21, i, 0, i, 0)).ToArray()));
        host.Do("type 叠加层数 = 3");
        host.Do("click 垂直叠加建筑层数");
        // 5001 buildings × 3 layers = 15003, which is over the 15000 limit, so nothing is stacked.
        Assert.Equal("叠加后建筑数 15003 超过上限 15000", Status);
    }

    [Fact]
    public void ScaleThenRotateTurnsEndsAndYaw()
    {
        var host = Loaded(Bp(Bld(2303, 21, 1, 0, 0.5f, 0, 1)));
        host.Do("type X 缩放 = 2");
        host.Do("type Z 缩放 = 3");
        host.Do("type 旋转(度) = 90");
        host.Do("click 应用缩放/旋转");
        Assert.Equal("线性变换完成：缩放(2.0000, 1.0000, 3.0000)，旋转 90.0000°" + Confirm, Status);
        var b = Current(host).buildings[0];
        // Scaling by (2, 1, 3) turns the start (1, 0, 1) into (2, 0, 3), and the 90° turn takes
        // (2, 0) to (0, -2). The end goes from (0.5, 0, 1) to (1, 0, 3), then to (0, -1, 3).
        Assert.Equal(new[] { 0f, -2f, 3f, 0f, -1f, 3f }, Offsets(b));
        Assert.Equal(90f, b.yaw);
    }

    [Fact]
    public void ReplaceTurnsEveryBuildingOfOneItemIntoAnother()
    {
        var host = Loaded(Bp(Assembler(2303, 2, 0), Assembler(2303, 2, 0), Bld(2001, 1, 0, 0, 1, 0)));
        host.Do("type 原建筑ID = 2303");
        host.Do("type 替换为ID = 2304");
        host.Do("click 批量替换建筑型号");
        Assert.Equal("批量替换完成：2 个建筑从 ID 2303 替换为 2304" + Confirm, Status);
        // The model index follows the new item, and the belt is left alone.
        Assert.Equal(new[] { (2304, 22), (2304, 22), (2001, 1) }, Current(host).buildings.Select(b => ((int)b.itemId, (int)b.modelIndex)));

        host.Do("type 原建筑ID = 2304");
        host.Do("type 替换为ID = 1234");
        host.Do("click 批量替换建筑型号");
        Assert.StartsWith("替换异常：", Status);
        // The failed replacement leaves the buildings unchanged.
        Assert.Equal(2304, Current(host).buildings[0].itemId);

        host.Do("type 替换为ID = x");
        host.Do("click 批量替换建筑型号");
        Assert.Equal("输入格式错误（建筑 ID 需为整数，如 2001 分拣器）", Status);
    }
}
