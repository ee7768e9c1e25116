/*
 * Checks the host side of the plug-in: the settings file written at load and read at the next
 * start, the hotkey and its modifiers, and the window's scale. It also covers the invisible
 * blocker that covers the window, the reset of game input while the mouse is over the window, the
 * read button added to the blueprint panel, and the copy handed to the paste tool. Time advances
 * only through host.Do, so waits are loops of empty frames.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Loading, settings, hotkey, the window on screen, the panel's 读取 button and the paste tool.</summary>
public class HostJobsTests : HostTest
{
    /// <summary>
    /// Stands for game code that reads keys in its own Update, recording whether W was held on the
    /// last frame.
    /// </summary>
    private class GameInputProbe : MonoBehaviour
    {
        public bool sawKey;
        private void Update() => sawKey = Input.GetKey(KeyCode.W);
    }

    [Fact]
    public void LoadWritesSettingsFileAndNextStartUsesEditedValues()
    {
        var host = Start();
        host.Do("key LeftAlt Alpha4");
        Assert.Equal("快捷键：LeftAlt + Alpha4", Status);
        var file = File.ReadAllText(ConfigPath);
        foreach (var key in new[] { "快捷键 = LeftAlt + Alpha4", "单段最大长度 = 1.8", "按纬度自动适配上限 = True", "界面缩放 = 1" })
            Assert.Contains(key, file);

        // F9 with no modifier, and a scale of 0.3, which the next start raises to 0.6.
        File.WriteAllText(ConfigPath, file.Replace("LeftAlt + Alpha4", "None + F9").Replace("界面缩放 = 1", "界面缩放 = 0.3"));
        host = new Host();
        host.Do("key F9");
        Assert.True(WindowOpen);
        Assert.Equal("快捷键：None + F9", Status);
        Assert.Equal(0.6f, Headless.WindowScale, 4);
    }

    [Fact]
    public void HotkeyChangedAtRunTimeTakesEffectAtOnce()
    {
        var host = Start();
        host.Do("set 通用 快捷键 = LeftControl + F8");
        host.Do("key LeftAlt Alpha4");
        // The old combination no longer opens the window once the setting changes.
        Assert.False(WindowOpen);
        host.Do("key LeftControl F8");
        Assert.True(WindowOpen);
        Assert.Contains("快捷键 = LeftControl + F8", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void HotkeyTogglesOnlyWithEveryModifierHeld()
    {
        var host = Start();
        host.Do("key Alpha4");
        Assert.False(WindowOpen);
        host.Do("key LeftAlt Alpha4");
        Assert.True(WindowOpen);
        host.Do("key LeftAlt Alpha4");
        Assert.False(WindowOpen);
    }

    [Fact]
    public void UnknownMainKeyFallsBackToAlpha4KeepingModifiers()
    {
        // The unknown main key falls back to Alpha4, while LeftControl is still required.
        var host = Start(config: "[通用]\n快捷键 = LeftControl + Nonsense\n");
        host.Do("key Alpha4");
        Assert.False(WindowOpen);
        host.Do("key LeftControl Alpha4");
        Assert.True(WindowOpen);
    }

    [Fact]
    public void WindowIsDrawnAtUiScaleResetsInputUnderMouseAndBlockerCoversIt()
    {
        var host = Start(config: "[通用]\n界面缩放 = 1.2\n");
        var probe = new GameObject("game").AddComponent<GameInputProbe>();
        host.Do("key LeftAlt Alpha4");
        Assert.Equal(1.2f, Headless.WindowScale, 4);

        var blocker = Object.FindObjectsOfType<Image>().Single(i => i.transform.parent == UIRoot.instance.overlayCanvas.transform);
        // The base window of 470 × 748 becomes 564 × 897.6 at scale 1.2.
        Assert.Equal(470 * 1.2f, blocker.rectTransform.sizeDelta.x, 3);
        Assert.Equal(748 * 1.2f, blocker.rectTransform.sizeDelta.y, 3);
        // Scaled window: x 144..708, y from the bottom 1080 - 969.6 = 110.4 up to 1008.
        Assert.Equal(144 + 282 - 960, blocker.rectTransform.anchoredPosition.x, 3);
        // The blocker is placed by the window's centre relative to the screen centre: x is 144 +
        // 282 − 960 = −534 and y is 110.4 + 448.8 − 540 = 19.2.
        Assert.Equal(110.4f + 448.8f - 540, blocker.rectTransform.anchoredPosition.y, 3);
        Assert.True(blocker.raycastTarget);
        // Fully transparent but a raycast target, so it catches UI clicks without being seen.
        Assert.Equal(0f, blocker.color.a);

        host.Do("mouse 700 1000");
        Headless.Keys.Add(KeyCode.W);
        host.Do("");
        // At x = 700 the mouse is inside the window, which spans x 144..708, so the held W is
        // cleared before the game's Update reads it.
        Assert.False(probe.sawKey);
        host.Do("mouse 750 1000");
        Headless.Keys.Add(KeyCode.W);
        host.Do("");
        // At x = 750 the mouse is outside the window, and the game sees W.
        Assert.True(probe.sawKey);

        host.Do("key LeftAlt Alpha4");
        Assert.False(blocker.gameObject.activeSelf);
    }

    [Fact]
    public void ReadButtonIsBuiltBesideCopyButtonOncePanelIsUpAndReadsClipboard()
    {
        var host = Start(openPanel: false);
        while (Time.unscaledTime < 3f) host.Do("");
        // Three seconds of frames without the panel open leave no read button.
        Assert.Equal("（蓝图面板上还没有读取按钮）\n", host.Do("read"));

        host.Do("panel");
        float opened = Time.unscaledTime;
        Text label = null;
        while (label == null && Time.unscaledTime < opened + 2.01f)
        {
            host.Do("");
            label = Object.FindObjectsOfType<Text>().SingleOrDefault(t => t.text == "读取");
        }
        Assert.NotNull(label);
        var copy = Object.FindObjectsOfType<Text>().Single(t => t.text == "复制").transform.parent as RectTransform;
        var button = (RectTransform)label.transform.parent;
        Assert.Same(copy.parent, button.parent);
        // The read button sits in the same parent, one copy-button width plus 6 to the left of the
        // copy button.
        Assert.Equal(copy.anchoredPosition.x - copy.sizeDelta.x - 6f, button.anchoredPosition.x, 3);

        GUIUtility.systemCopyBuffer = Bp(Chain(2, 1f)).ToBase64String();
        host.Do("read");
        Assert.True(WindowOpen);
        Assert.Equal("从剪贴板读取成功", Status);
    }

    [Fact]
    public void ApplyHandsCopyOfBlueprintToPasteTool()
    {
        var host = Loaded(Bp(Chain(3, 1f)));
        host.Do("click 应用/预览");
        Assert.Equal("已替换粘贴工具中的蓝图（建筑 3 个）", Status);
        Assert.Equal("粘贴预览：t | 建筑 3 个", host.PasteTool.uiText);
        host.Do("type X 偏移 = 5");
        host.Do("click 偏移（净偏移 = 偏移量 × 数量）");
        // The paste tool holds a copy, so later edits leave its preview at x = 0.
        Assert.Equal(0f, host.PasteTool.preview.buildings[0].localOffset_x);

        host = Start(openPanel: false);
        host.Do("key LeftAlt Alpha4");
        GUIUtility.systemCopyBuffer = Bp(Chain(3, 1f)).ToBase64String();
        host.Do("click 从剪贴板读取蓝图");
        host.Do("click 应用/预览");
        // Without the blueprint panel opened there is no paste tool to hand the blueprint to.
        Assert.Equal("未找到蓝图粘贴工具（请先打开蓝图界面）", Status);
    }
}
