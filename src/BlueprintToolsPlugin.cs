/*
 * Loads a blueprint string from the system clipboard, edits a working copy through a scalable
 * IMGUI window, and writes the result back to the clipboard or into the game's blueprint paste
 * tool. Each edit clones the current blueprint, changes the clone and passes it to Commit. Commit
 * validates the clone, makes it current and reruns belt detection and production analysis; the
 * blueprint as first read is kept apart so it can be restored. A configurable hotkey toggles the
 * window, and an invisible uGUI panel sits under it so clicks do not reach the game. Update also
 * keeps retrying, through reflection on the inspector's private fields, to add a "read" button
 * beside the game's copy button. Belt merging groups connected straight belts into chains,
 * re-splits them into fewer and longer segments, then relinks neighbours to the replacement belts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintTools
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BlueprintToolsPlugin : BaseUnityPlugin
    {
        public const string GUID = "dsp.velmerix.blueprinttools";
        public const string NAME = "DSPBlueprintTools";
        public const string VERSION = "1.4.2";

        private ConfigEntry<string> _hotkeyEntry;
        private ConfigEntry<float> _maxBeltLengthEntry;
        private ConfigEntry<bool> _autoBeltLatEntry;
        /// <summary>
        /// Defaults used until Awake runs ParseHotkey; an empty modifier array means the main key
        /// alone toggles the window.
        /// </summary>
        private KeyCode _mainKey = KeyCode.Alpha4;
        private KeyCode[] _modifierKeys = new KeyCode[] { KeyCode.LeftAlt };
        private bool _showWindow;
        /// <summary>
        /// Created lazily by UpdateClickBlocker on the first drawn frame; Update deactivates it
        /// whenever the window is closed.
        /// </summary>
        private GameObject _clickBlocker;

        /// <summary>
        /// Kept in unscaled GUI units; both OnGUI drawing and PhysicalWindowRect multiply it by the
        /// configured UI scale.
        /// </summary>
        private Rect _winRect = new Rect(120, 60, 470, 748);
        private Vector2 _scroll;
        private string _status = "按快捷键打开/关闭本窗口";

        /// <summary>
        /// Input fields are held as raw strings so half-typed values survive between frames; they
        /// are parsed only when the matching button is pressed.
        /// </summary>
        private string _ox = "0.0000", _oy = "0.0000", _oz = "0.0000", _offCount = "1";
        private string _layers = "2", _layerHeight = "10.0000";
        private string _sx = "1.0000", _sy = "1.0000", _sz = "1.0000", _rotDeg = "0";
        private string _replaceFrom = "", _replaceTo = "";

        /// <summary>
        /// _bp is replaced by every Commit. _bpOriginal is cloned once per successful read and is
        /// only ever cloned again, so edits cannot alter it and RestoreOriginal can be used
        /// repeatedly.
        /// </summary>
        private BlueprintData _bp, _bpOriginal;
        private string _bpDesc = "(未载入蓝图)";
        /// <summary>
        /// Checked only by DoStack, before any copies are made.
        /// </summary>
        private const int MaxBlueprintBuildings = 15000;
        private string _beltStat = "";
        private const int BeltItemId = 2001; // 蓝图里传送带的 itemId
        private int _tab;                    // 0=处理工具  1=产线分析
        private int _incTier;                // 0=无 1=MK1 2=MK2 3=MK3（增产剂按蓝图"加速生产"策略计算）
        /// <summary>
        /// Indexed by _incTier, which is clamped wherever it is read; the bonus is applied either
        /// as faster rounds or as extra output, depending on each machine's setting.
        /// </summary>
        private static readonly float[] IncBonus = new float[] { 0f, 0.25f, 0.5f, 1f };
        private static readonly string[] IncTierNames = new string[] { "无", "MK1", "MK2", "MK3" };
        /// <summary>
        /// Rebuilt by BuildAnalysis after every load, edit and tier change, and shown line by line
        /// by DrawAnalysis.
        /// </summary>
        private readonly List<string> _analysisLines = new List<string>();

        /// <summary>传送带判定：itemId 为传送带，或其模型的 prefabDesc.isBelt 为真。</summary>
        private static bool IsBelt(BlueprintBuilding b)
        {
            // The item-id test comes first and needs no lookup; otherwise the model's prefab flag
            // decides, and any exception from the model table counts as "not a belt".
            if (b.itemId == BeltItemId) return true;
            try
            {
                var model = LDB.models.Select(b.modelIndex);
                return model != null && model.prefabDesc != null && model.prefabDesc.isBelt;
            }
            catch { return false; }
        }
        private ConfigEntry<float> _uiScaleEntry;

        // 游戏蓝图面板上的"读取"按钮与粘贴工具
        private UIBlueprintInspector _inspector;
        /// <summary>
        /// Unscaled time of the next attempt to add the read button; unscaled so a paused or slowed
        /// game still retries.
        /// </summary>
        private float _nextInjectTry;
        /// <summary>
        /// Once set, Update stops retrying; if the reflected fields are absent it stays false and
        /// attempts continue every 2 seconds.
        /// </summary>
        private bool _readBtnCreated;
        /// <summary>
        /// Private inspector fields looked up by name once; a null entry means the field was not
        /// found and the dependent feature quietly does nothing.
        /// </summary>
        private FieldInfo _fiCopyBtnTrans;
        private FieldInfo _fiCopyBtnText;
        private FieldInfo _fiPasteTool;
        private bool _uiRefsResolved;

        // ---------------- 生命周期 ----------------
        private void Awake()
        {
            _hotkeyEntry = Config.Bind("通用", "快捷键", "LeftAlt + Alpha4",
                "打开/关闭蓝图工具窗口的快捷键。格式：修饰键 + 主键，用 + 分隔。键名使用 UnityEngine.KeyCode 枚举名，例如：LeftAlt + Alpha4、LeftControl + F8、None + F9（无修饰键）。");
            // Re-parsing on change lets an edited hotkey take effect without a restart.
            _hotkeyEntry.SettingChanged += (_, __) => ParseHotkey();
            ParseHotkey();

            // DoBeltMerge rounds this to 4 decimals and raises it to at least 1; it is only used
            // when latitude adaptation is switched off.
            _maxBeltLengthEntry = Config.Bind("传送带", "单段最大长度", 1.8f,
                "传送带合并最长化时允许的单段最大长度（小数点后 4 位）。实测原版可放置上限随纬度变化：赤道约 1.8，极地约 1.6，超过则无法摆放。默认 1.8。");
            _autoBeltLatEntry = Config.Bind("传送带", "按纬度自动适配上限", true,
                "开启后按蓝图区域纬度自动收紧上限（赤道 1.8 → 极地 1.6，线性过渡），关闭则始终使用上面配置的固定上限。");

            // The acceptable range makes the configuration layer keep the scale within 0.6–1.4;
            // both drawing and hit-testing read it.
            _uiScaleEntry = Config.Bind("通用", "界面缩放", 1.0f,
                new ConfigDescription("UI 界面整体缩放，字体与界面同步缩放。0.6 ~ 1.4。",
                    new AcceptableValueRange<float>(0.6f, 1.4f)));

            _status = "快捷键：" + _hotkeyEntry.Value;
        }

        private void ParseHotkey()
        {
            var mods = new List<KeyCode>();
            KeyCode main = KeyCode.None;
            // Example: "LeftAlt + Alpha4" splits into "LeftAlt " and " Alpha4", giving modifier
            // LeftAlt and main key Alpha4. "None + F9" skips "None" and yields F9 with no
            // modifiers. Names that fail to parse are dropped; if the last part fails or is
            // "None", the main key stays None.
            var parts = _hotkeyEntry.Value.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                var name = parts[i].Trim();
                if (name.Length == 0 || string.Equals(name, "None", StringComparison.OrdinalIgnoreCase)) continue;
                if (Enum.TryParse(name, true, out KeyCode k))
                {
                    // 最后一段为主键，其余为修饰键
                    if (i == parts.Length - 1) main = k;
                    else mods.Add(k);
                }
            }
            // A missing or unparsable main key falls back to Alpha4, so the window stays
            // reachable.
            if (main == KeyCode.None) main = KeyCode.Alpha4;
            _mainKey = main;
            _modifierKeys = mods.ToArray();
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" is accepted whatever the system locale, and
        /// rounds to 4 decimals: "0.123456" gives 0.1235. On failure v is 0 and false is returned.
        /// </summary>
        private static bool ParseF4(string text, out float v)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                v = (float)Math.Round(v, 4);
                return true;
            }
            v = 0;
            return false;
        }

        private void Update()
        {
            // Every listed modifier must be held; with no modifiers the loop does not run and only
            // the main key's press in this frame counts.
            bool mods = true;
            foreach (var k in _modifierKeys) if (!Input.GetKey(k)) { mods = false; break; }
            if (mods && Input.GetKeyDown(_mainKey)) _showWindow = !_showWindow;

            // 窗口打开且鼠标在窗口上时，复位按键轴，避免操作窗口时影响游戏
            if (_showWindow && PhysicalWindowRect().Contains(Input.mousePosition))
                Input.ResetInputAxes();

            // 窗口关闭时隐藏挡板
            if (!_showWindow && _clickBlocker != null && _clickBlocker.activeSelf)
                _clickBlocker.SetActive(false);

            // 尚未在蓝图面板上加好"读取"按钮时，每 2 秒重试一次
            if (!_readBtnCreated && Time.unscaledTime >= _nextInjectTry)
            {
                // The next attempt is scheduled before the call, so attempts stay 2 seconds apart
                // even when the call returns early.
                _nextInjectTry = Time.unscaledTime + 2f;
                EnsureInspectorReadButton();
            }
        }

        /// <summary>
        /// 窗口在屏幕上的实际矩形（左下角为原点），与 OnGUI 绘制使用同一个缩放值。
        /// </summary>
        private Rect PhysicalWindowRect()
        {
            // Converts the top-left GUI rectangle to bottom-left screen pixels, matching
            // Input.mousePosition. Example at scale 1 with a 1080-pixel-high screen: (120, 60,
            // 470, 748) becomes (120, 1080 − 808 = 272, 470, 748).
            float s = _uiScaleEntry.Value;
            return new Rect(_winRect.x * s, Screen.height - (_winRect.y + _winRect.height) * s, _winRect.width * s, _winRect.height * s);
        }

        private void OnGUI()
        {
            // Nothing is drawn and no input is blocked while the window is hidden.
            if (!_showWindow) return;

            // 鼠标在窗口上时复位按键轴（GUI 坐标以左上角为原点，需翻转 Y）
            Vector2 guiMouse = Event.current.mousePosition;
            // The same test as in Update, but using the GUI event position, whose Y axis runs
            // downward and so is flipped first.
            if (PhysicalWindowRect().Contains(new Vector2(guiMouse.x, Screen.height - guiMouse.y)))
                Input.ResetInputAxes();

            float s = _uiScaleEntry.Value;
            Matrix4x4 oldMatrix = GUI.matrix;
            // GUILayout.Window takes and returns the rectangle in unscaled units under this
            // matrix, so dragging keeps _winRect unscaled; 17072 is the fixed window id.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            _winRect = GUILayout.Window(17072, _winRect, DrawWindow, "蓝图工具 " + NAME + " (v" + VERSION + ")");
            // Restoring the matrix keeps later GUI drawing in the same pass unscaled.
            GUI.matrix = oldMatrix;

            // Runs on every OnGUI call while the window is shown, so the blocker follows drags and
            // scale changes.
            UpdateClickBlocker();
        }

        /// <summary>创建/更新挡板：覆盖窗口区域的透明 UI 节点，挡住鼠标点击穿透到游戏界面。</summary>
        private void UpdateClickBlocker()
        {
            try
            {
                // Returns quietly until the game's UI root and overlay canvas exist; the next GUI
                // pass tries again.
                var canvas = UIRoot.instance != null ? UIRoot.instance.overlayCanvas : null;
                if (canvas == null) return;

                if (_clickBlocker == null)
                {
                    var go = new GameObject("DSPBT_ClickBlocker",
                        new Type[] { typeof(RectTransform), typeof(Image) });
                    go.transform.SetParent(canvas.transform, false);
                    var img = go.GetComponent<Image>();
                    // Fully transparent but still a raycast target, so uGUI clicks over the window
                    // land on it instead of the game UI.
                    img.color = new Color(0, 0, 0, 0);
                    img.raycastTarget = true;
                    _clickBlocker = go;
                }
                if (!_clickBlocker.activeSelf) _clickBlocker.SetActive(true);

                var rt = _clickBlocker.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // The anchors and pivot are at the canvas centre, so the offset is window centre
                // minus screen centre. Example on 1920×1080 with rect (120, 272, 470, 748): centre
                // (355, 646) gives anchoredPosition (−605, 106).
                Rect r = PhysicalWindowRect();
                rt.sizeDelta = new Vector2(r.width, r.height);
                // PhysicalWindowRect 以左下角为原点，换算为相对画布中心的偏移
                rt.anchoredPosition = new Vector2(
                    r.x + r.width / 2f - Screen.width / 2f,
                    r.y + r.height / 2f - Screen.height / 2f);
            }
            catch { }
        }

        /// <summary>在游戏蓝图面板的复制按钮左边加一个"读取"按钮：读入剪贴板蓝图并打开本窗口。</summary>
        private void EnsureInspectorReadButton()
        {
            // Reflection runs once; later attempts reuse the cached fields.
            if (!_uiRefsResolved)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                _fiCopyBtnTrans = typeof(UIBlueprintInspector).GetField("copyBtnTrans", flags);
                _fiCopyBtnText = typeof(UIBlueprintInspector).GetField("copyBtnText", flags);
                _fiPasteTool = typeof(UIBlueprintInspector).GetField("pasteBuildTool", flags);
                _uiRefsResolved = true;
            }
            if (_fiCopyBtnTrans == null || _fiCopyBtnText == null) return;

            // FindObjectOfType only returns an active inspector, so this succeeds only while the
            // blueprint panel is open; the cached reference is reused by ApplyToPasteTool.
            try { _inspector = UnityEngine.Object.FindObjectOfType<UIBlueprintInspector>(); }
            catch { _inspector = null; }
            if (_inspector == null) return;

            var copyTrans = _fiCopyBtnTrans.GetValue(_inspector) as RectTransform;
            var copyText = _fiCopyBtnText.GetValue(_inspector) as Text;
            // All three conditions must hold before anything is created, so a half-built button is
            // never added.
            if (copyTrans == null || copyText == null || !_inspector.gameObject.activeInHierarchy) return;

            var copyButton = copyTrans.GetComponent<Button>();
            var copyImage = copyTrans.GetComponent<Image>();
            if (copyButton == null || copyImage == null) return;

            // The new button is a sibling of the copy button, so it shares the copy button's
            // layout space and lifetime.
            var go = new GameObject("DSPBlueprintTools_ReadBtn",
                new Type[] { typeof(RectTransform), typeof(Image), typeof(Button) });
            go.transform.SetParent(copyTrans.parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = copyTrans.anchorMin;
            rt.anchorMax = copyTrans.anchorMax;
            rt.pivot = copyTrans.pivot;
            rt.sizeDelta = copyTrans.sizeDelta;
            // Same anchors, pivot and size as the copy button, shifted left by its width plus 6: a
            // copy button 80 wide puts this one 86 units to its left.
            rt.anchoredPosition = copyTrans.anchoredPosition - new Vector2(copyTrans.sizeDelta.x + 6f, 0f);

            var img = go.GetComponent<Image>();
            img.sprite = copyImage.sprite;
            img.type = copyImage.type;
            // The tint is fixed, but the copy button's alpha is kept so both buttons fade
            // together.
            img.color = new Color(0.65f, 0.92f, 1f, copyImage.color.a);

            // Cloning the copy button's text object keeps the game's font and style; its rect is
            // then stretched to fill the new button.
            var textGo = UnityEngine.Object.Instantiate(copyText.gameObject, rt, false);
            textGo.name = "Text";
            var text = textGo.GetComponent<Text>();
            if (text != null)
            {
                text.text = "读取";
                text.rectTransform.anchorMin = Vector2.zero;
                text.rectTransform.anchorMax = Vector2.one;
                text.rectTransform.offsetMin = Vector2.zero;
                text.rectTransform.offsetMax = Vector2.zero;
            }

            var btn = go.GetComponent<Button>();
            btn.onClick = new Button.ButtonClickedEvent();
            // The window opens even when the read fails, so the failure message in the status line
            // is visible.
            btn.onClick.AddListener(() =>
            {
                ReadFromClipboard();
                _showWindow = true;
            });
            _readBtnCreated = true;
        }

        // ---------------- 窗口 ----------------
        private void DrawWindow(int id)
        {
            // Draws the shared header and buttons, then either the analysis tab or the four tool
            // sections, each followed by the status line and a drag strip.
            GUILayout.BeginVertical();
            GUILayout.Label(_bpDesc, GUI.skin.box);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("从剪贴板读取蓝图", GUILayout.Height(24))) ReadFromClipboard();
            if (GUILayout.Button("写回剪贴板", GUILayout.Height(24))) WriteToClipboard();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("还原原始蓝图（放回剪贴板）", GUILayout.Height(24))) RestoreOriginal();
            if (GUILayout.Button("应用/预览", GUILayout.Height(24), GUILayout.Width(90))) ApplyToPasteTool();
            GUILayout.EndHorizontal();

            _tab = GUILayout.Toolbar(_tab, new string[] { "处理工具", "产线分析" });
            // The analysis tab returns early, so it must close its own vertical group and add the
            // drag strip itself.
            if (_tab == 1)
            {
                _scroll = GUILayout.BeginScrollView(_scroll);
                DrawAnalysis();
                GUILayout.EndScrollView();
                GUILayout.Label(_status);
                GUILayout.EndVertical();
                // Only the top 24 units (unscaled) drag the window; the width is large enough to
                // cover any window width.
                GUI.DragWindow(new Rect(0, 0, 10000, 24));
                return;
            }

            GUILayout.Label("── 1. 坐标偏移（小数点后 4 位）──", GUI.skin.box);
            DrawGridRow("X 偏移", ref _ox, "Y 偏移", ref _oy);
            DrawGridRow("Z 偏移(高度)", ref _oz, "重复数量", ref _offCount);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("偏移（净偏移 = 偏移量 × 数量）", GUILayout.Height(24))) DoOffset();
            if (GUILayout.Button("重置", GUILayout.Width(60), GUILayout.Height(24))) { _ox = "0.0000"; _oy = "0.0000"; _oz = "0.0000"; _offCount = "1"; }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label("── 2. 垂直叠加（层高精确到小数点后 4 位）──", GUI.skin.box);
            DrawGridRow("叠加层数", ref _layers, "每层高度", ref _layerHeight);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("垂直叠加建筑层数", GUILayout.Height(24))) DoStack();
            if (GUILayout.Button("重置", GUILayout.Width(60), GUILayout.Height(24))) { _layers = "2"; _layerHeight = "10.0000"; }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label("── 3. 线性变换（批量设置建筑模型）──", GUI.skin.box);
            DrawGridRow("X 缩放", ref _sx, "Y 缩放", ref _sy);
            DrawGridRow("Z 缩放", ref _sz, "旋转(度)", ref _rotDeg);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("应用缩放/旋转", GUILayout.Height(24))) DoLinearTransform();
            if (GUILayout.Button("重置", GUILayout.Width(60), GUILayout.Height(24))) { _sx = "1.0000"; _sy = "1.0000"; _sz = "1.0000"; _rotDeg = "0"; }
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            DrawGridRow("原建筑ID", ref _replaceFrom, "替换为ID", ref _replaceTo);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("批量替换建筑型号", GUILayout.Height(24))) DoReplace();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label("── 4. 传送带合并最长化（省带子）──", GUI.skin.box);
            GUILayout.Label(string.IsNullOrEmpty(_beltStat) ? "读取蓝图后自动探测传送带长度（合并以此为参考）" : _beltStat);
            GUILayout.Label("合并上限按纬度自动适配（赤道 1.8 / 极地 1.6，端点 0.5 格步进，配置文件可调）");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("传送带最长化", GUILayout.Height(24))) DoBeltMerge();
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            GUILayout.Label("提示：处理结果保留在窗口内，确认后点\"写回剪贴板\"；\"应用/预览\"会直接替换当前蓝图粘贴工具中的蓝图。", GUI.skin.label);
            GUILayout.Label(_status);
            GUILayout.EndVertical();

            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>
        /// The values are passed by reference, so text typed into the fields is written straight
        /// back to the caller's string fields each frame.
        /// </summary>
        private static void DrawGridRow(string l1, ref string v1, string l2, ref string v2)
        {
            GUILayout.BeginHorizontal(GUILayout.Height(24));
            GUILayout.Label(l1, GUILayout.Width(90), GUILayout.Height(24));
            v1 = GUILayout.TextField(v1, GUILayout.Height(24));
            GUILayout.Label(l2, GUILayout.Width(90), GUILayout.Height(24));
            v2 = GUILayout.TextField(v2, GUILayout.Height(24));
            GUILayout.EndHorizontal();
        }

        // 与游戏原版蓝图读写一致：Base64 字符串
        private void ReadFromClipboard()
        {
            try
            {
                // Surrounding whitespace is trimmed before the game's own Base64 parser runs; an
                // empty clipboard stops before any parsing.
                string s = GUIUtility.systemCopyBuffer;
                if (string.IsNullOrEmpty(s)) { _status = "剪贴板为空"; return; }
                var bp = BlueprintData.CreateNew();
                var err = bp.FromBase64String(s.Trim());
                // On failure the working blueprint is cleared, with its belt line and analysis, but
                // _bpOriginal is left untouched.
                if (err != BlueprintDataIOError.OK || bp.buildings == null)
                {
                    _status = "读取失败：" + err;
                    _bp = null;
                    _bpDesc = "(未载入蓝图)";
                    _beltStat = "";
                    _analysisLines.Clear();
                    return;
                }
                _bp = bp;
                // The original snapshot is replaced only on a successful read.
                _bpOriginal = bp.Clone();
                _bpDesc = $"已载入：{bp.shortDesc} | 建筑 {bp.buildings.Length} 个";
                AnalyzeBelts();
                _status = "从剪贴板读取成功";
            }
            catch (Exception e)
            {
                _status = "读取异常：" + e.Message;
            }
        }

        private void WriteToClipboard()
        {
            // CheckBuildingData runs on the current blueprint just before serialising, as it does
            // in Commit.
            if (_bp == null) { _status = "没有蓝图可写回"; return; }
            try
            {
                _bp.CheckBuildingData();
                GUIUtility.systemCopyBuffer = _bp.ToBase64String();
                _status = $"已写回剪贴板（建筑 {_bp.buildings.Length} 个）";
            }
            catch (Exception e)
            {
                _status = "写回异常：" + e.Message;
            }
        }

        private void DoOffset()
        {
            if (!RequireBlueprint()) return;
            // Any unparsable field aborts with no change. A count below 1 becomes 1. Both
            // endpoints of every building move by offset × count, so ox = 0.5 with count 3 shifts
            // x and x2 by 1.5, each rounded to 4 decimals.
            if (!ParseF4(_ox, out float ox) || !ParseF4(_oy, out float oy) || !ParseF4(_oz, out float oz) || !int.TryParse(_offCount, out int c))
            { _status = "输入格式错误（数值需为合法数字，数量需为整数）"; return; }
            if (c < 1) c = 1;
            try
            {
                var working = _bp.Clone();
                foreach (var b in working.buildings)
                {
                    b.localOffset_x = R4(b.localOffset_x + ox * c);
                    b.localOffset_y = R4(b.localOffset_y + oy * c);
                    b.localOffset_z = R4(b.localOffset_z + oz * c);
                    b.localOffset_x2 = R4(b.localOffset_x2 + ox * c);
                    b.localOffset_y2 = R4(b.localOffset_y2 + oy * c);
                    b.localOffset_z2 = R4(b.localOffset_z2 + oz * c);
                }
                Commit(working, $"坐标偏移完成：({ox:F4}, {oy:F4}, {oz:F4}) × {c}");
            }
            catch (Exception e) { _status = "偏移异常：" + e.Message; }
        }

        /// <summary>
        /// Copies the whole blueprint upward layer by layer; layer 0 is the existing buildings and
        /// layer n is a fresh clone raised by n × height.
        /// </summary>
        private void DoStack()
        {
            if (!RequireBlueprint()) return;
            if (!int.TryParse(_layers, out int layers) || !ParseF4(_layerHeight, out float h))
            { _status = "输入格式错误（层数需为整数，层高需为数字）"; return; }
            if (layers < 1) layers = 1;
            try
            {
                int srcCount = _bp.buildings.Length;
                // The product is taken in long so the limit test cannot overflow: 6000 buildings ×
                // 3 layers = 18000, which is over 15000 and refused.
                if ((long)srcCount * layers > MaxBlueprintBuildings)
                { _status = $"叠加后建筑数 {srcCount * layers} 超过上限 {MaxBlueprintBuildings}"; return; }
                var working = _bp.Clone();
                var list = new List<BlueprintBuilding>(working.buildings);
                for (int layer = 1; layer < layers; layer++)
                {
                    var copy = _bp.Clone();
                    foreach (var b in copy.buildings)
                    {
                        // Example with height 10 and 3 layers: the copies are raised by 10 and 20,
                        // on both endpoints.
                        b.localOffset_z = R4(b.localOffset_z + h * layer);
                        b.localOffset_z2 = R4(b.localOffset_z2 + h * layer);
                    }
                    list.AddRange(copy.buildings);
                }
                var arr = list.ToArray();
                // Renumbers every building so its index equals its array position after the copies
                // are appended.
                for (int i = 0; i < arr.Length; i++) arr[i].index = i;
                working.buildings = arr;
                Commit(working, $"垂直叠加完成：{layers} 层 × 层高 {h:F4}，共 {arr.Length} 个建筑");
            }
            catch (Exception e) { _status = "叠加异常：" + e.Message; }
        }

        /// <summary>
        /// Scales each endpoint per axis, then rotates x–y about the blueprint origin and adds the
        /// angle to yaw; z is only scaled.
        /// </summary>
        private void DoLinearTransform()
        {
            if (!RequireBlueprint()) return;
            if (!ParseF4(_sx, out float sx) || !ParseF4(_sy, out float sy) || !ParseF4(_sz, out float sz)
                || !float.TryParse(_rotDeg, NumberStyles.Float, CultureInfo.InvariantCulture, out float rot))
            { _status = "输入格式错误"; return; }
            try
            {
                var working = _bp.Clone();
                // The angle is parsed at full precision, not rounded to 4 decimals like the
                // scales.
                double rad = rot * Math.PI / 180.0;
                double cos = Math.Cos(rad), sin = Math.Sin(rad);
                foreach (var b in working.buildings)
                {
                    float x = (float)Math.Round(b.localOffset_x * sx, 4);
                    float y = (float)Math.Round(b.localOffset_y * sy, 4);
                    float z = (float)Math.Round(b.localOffset_z * sz, 4);
                    float x2 = (float)Math.Round(b.localOffset_x2 * sx, 4);
                    float y2 = (float)Math.Round(b.localOffset_y2 * sy, 4);
                    float z2 = (float)Math.Round(b.localOffset_z2 * sz, 4);
                    // Example at 90°: cos is about 0 and sin is 1, so (1, 0) becomes (0·1 + 0, −1
                    // + 0) = (0, −1) after rounding. Angles within 0.0001° of zero leave positions
                    // and yaw unrotated.
                    if (Math.Abs(rot) > 0.0001f)
                    {
                        float nx = (float)Math.Round(x * cos + y * sin, 4);
                        float ny = (float)Math.Round(-x * sin + y * cos, 4);
                        x = nx; y = ny;
                        float nx2 = (float)Math.Round(x2 * cos + y2 * sin, 4);
                        float ny2 = (float)Math.Round(-x2 * sin + y2 * cos, 4);
                        x2 = nx2; y2 = ny2;
                        b.yaw = (float)Math.Round(b.yaw + rot, 4);
                    }
                    b.localOffset_x = x; b.localOffset_y = y; b.localOffset_z = z;
                    b.localOffset_x2 = x2; b.localOffset_y2 = y2; b.localOffset_z2 = z2;
                }
                Commit(working, $"线性变换完成：缩放({sx:F4}, {sy:F4}, {sz:F4})，旋转 {rot:F4}°");
            }
            catch (Exception e) { _status = "变换异常：" + e.Message; }
        }

        /// <summary>把蓝图里 itemId 为"原 ID"的建筑批量替换成"新 ID"，并同步模型。</summary>
        private void DoReplace()
        {
            if (!RequireBlueprint()) return;
            // Ids are parsed as short, so values outside the short range are rejected as format
            // errors.
            if (!short.TryParse(_replaceFrom.Trim(), out short oldId) || !short.TryParse(_replaceTo.Trim(), out short newId))
            { _status = "输入格式错误（建筑 ID 需为整数，如 2001 分拣器）"; return; }
            try
            {
                var working = _bp.Clone();
                int changed = 0;
                foreach (var b in working.buildings)
                {
                    if (b.itemId == oldId)
                    {
                        b.itemId = newId;
                        // An id with no item entry throws here; the catch reports it, and because
                        // Commit is never reached the working clone is dropped unchanged.
                        b.modelIndex = (short)LDB.items.Select(newId).ModelIndex;
                        changed++;
                    }
                }
                Commit(working, $"批量替换完成：{changed} 个建筑从 ID {oldId} 替换为 {newId}");
            }
            catch (Exception e) { _status = "替换异常：" + e.Message; }
        }

        // ============================================================ 传送带合并最长化 ============================================================

        /// <summary>传送带单段长度合并为最长化、省带子；合并仅合并端点重叠的连续带子，分岔/汇入/合并点与拐弯处会自动切段。</summary>
        private void DoBeltMerge()
        {
            // Splits the buildings into belts and others, merges each belt chain within its length
            // limit, rebuilds the building array and redirects links from removed belts to their
            // replacements.
            if (!RequireBlueprint()) return;
            try
            {
                // The configured fixed limit, rounded to 4 decimals and never below 1.
                float maxLen = (float)Math.Round(_maxBeltLengthEntry.Value, 4);
                if (maxLen < 1f) maxLen = 1f;
                var working = _bp.Clone();
                var others = new List<BlueprintBuilding>();
                var belts = new List<BlueprintBuilding>();
                foreach (var b in working.buildings)
                    if (IsBelt(b)) belts.Add(b); else others.Add(b);
                if (belts.Count == 0) { _status = "蓝图中没有传送带（ itemId=2001 ）"; return; }

                var used = new HashSet<BlueprintBuilding>();
                var replaced = new Dictionary<BlueprintBuilding, BlueprintBuilding>();   // 被合并掉的带子 → 替代它的带子
                // 被单向接入的带子（分拣器、侧面汇入的带子指向它，它却不指回去）
                var linkedIn = new HashSet<BlueprintBuilding>();
                // Collects buildings that something links to one-way. Example: an inserter whose
                // outputObj is belt B while B.inputObj is not that inserter puts B in the set.
                // Per-cell merging keeps such cells so the link stays valid.
                foreach (var b in working.buildings)
                {
                    if (b.outputObj != null && b.outputObj.inputObj != b) linkedIn.Add(b.outputObj);
                    if (b.inputObj != null && b.inputObj.outputObj != b) linkedIn.Add(b.inputObj);
                }
                var kept = new List<BlueprintBuilding>();
                // Fixed inputs handed to ComputeBeltLimit.
                float planetRadius = 200f;
                float maxWorldLen = 2.3022f;
                int segmentCnt = 200;
                float latRadPerGrid = BlueprintUtils.GetLatitudeRadPerGrid(segmentCnt);
                var areaLatRad = new Dictionary<int, float>();
                // Latitude of each area is its tropic anchor times radians per grid; without areas
                // the map stays empty and every belt is treated as starting from latitude 0.
                if (working.areas != null)
                    foreach (var area in working.areas)
                        areaLatRad[area.index] = area.tropicAnchor * latRadPerGrid;

                // 上限上界：蓝图里原有的最长一段传送带
                float longestBelt = 0f;
                // Longest existing belt, measured between its two endpoints.
                foreach (var b in belts)
                {
                    float len = BeltLen(b);
                    if (len > longestBelt) longestBelt = len;
                }
                // Only a belt longer than 1.05 marks the blueprint as already holding long
                // segments; then no merged segment may exceed that length.
                bool hasPreexisting = longestBelt > 1.05f;

                // 按格坐标给"逐格存储"的带子建索引
                Dictionary<long, BlueprintBuilding> byPos = new Dictionary<long, BlueprintBuilding>();
                // Indexes only zero-length belts; writing the test as "not ≥" also sends a NaN
                // length here. A later belt at the same cell key overwrites an earlier one.
                foreach (var b in belts) if (!(BeltLen(b) >= 0.0001f)) byPos[BeltCellKey(b)] = b;

                // Each belt not yet absorbed seeds a chain, and the used set makes each belt join
                // one chain only. The limit is computed from the seed: latitude-based if enabled,
                // otherwise the fixed limit, then capped by the longest existing belt.
                foreach (var start in belts)
                {
                    if (used.Contains(start)) continue;
                    float limit = ComputeBeltLimit(start, areaLatRad, latRadPerGrid, maxWorldLen, segmentCnt, planetRadius);
                    if (!_autoBeltLatEntry.Value) limit = maxLen;
                    // 合并结果的单段长度不超过蓝图里原有的最长一段
                    if (hasPreexisting) limit = Math.Min(limit, longestBelt);
                    MergeBeltChain(start, belts, byPos, used, limit, kept, replaced, linkedIn);
                }

                // Non-belts keep their original order and come first, followed by the kept belts
                // chain by chain; indexes are then renumbered to match positions.
                var newArr = new BlueprintBuilding[others.Count + kept.Count];
                others.CopyTo(newArr, 0);
                kept.CopyTo(newArr, others.Count);
                for (int i = 0; i < newArr.Length; i++) newArr[i].index = i;
                // 仍指向被合并掉的带子的建筑（上下游带子、分拣器）改接到替代它的带子
                foreach (var b in newArr)
                {
                    // Links pointing at a removed belt are moved to the belt that took its place;
                    // links to belts that survived are left as they are.
                    if (b.inputObj != null && replaced.TryGetValue(b.inputObj, out var ni)) b.inputObj = ni;
                    if (b.outputObj != null && replaced.TryGetValue(b.outputObj, out var no)) b.outputObj = no;
                }
                working.buildings = newArr;

                // Positive when merging removed belts; per-cell merges can also add new cells
                // between kept ones.
                int saved = belts.Count - kept.Count;
                Commit(working, $"传送带最长化完成：{belts.Count} 段 → {kept.Count} 段，省下 {saved} 段带子" + (hasPreexisting ? $"（按探测上限 {longestBelt:F4}）" : "（按纬度/高度自适应）"));
            }
            catch (Exception e) { _status = "传送带合并异常：" + e.Message; }
        }

        /// <summary>按带子所在纬度、高度与方向求单段最大长度；无法计算时取 1.8。</summary>
        private float ComputeBeltLimit(BlueprintBuilding b, Dictionary<int, float> areaLatRad, float latRadPerGrid, float maxWorldLen, int segmentCnt, float planetRadius)
        {
            // For a belt with nonzero horizontal length, the limit is the fixed world length
            // divided by the world length of one grid step in the belt's direction. Zero-length or
            // degenerate belts, and any exception, give 1.8.
            try
            {
                float dx = b.localOffset_x2 - b.localOffset_x, dy = b.localOffset_y2 - b.localOffset_y;
                float flat = (float)Math.Sqrt(dx * dx + dy * dy);
                if (flat < 0.0001f) return 1.8f;

                // 所在纬度（弧度）
                float lat;
                // A belt whose area has no entry keeps latitude 0 before its own y offset is
                // added.
                areaLatRad.TryGetValue(b.areaIndex, out lat);
                lat += b.localOffset_y * latRadPerGrid;
                lat = Mathf.Clamp(lat, -Mathf.PI / 2, Mathf.PI / 2);

                // 该高度下纬向、经向每格的长度
                float h = 0.2f + (4f / 3f) * Math.Max(0f, b.localOffset_z);
                // The radius grows with height; negative heights are treated as 0.
                float R = planetRadius + h;
                float latGridLen = R * latRadPerGrid;
                float lonGridLen = R * BlueprintUtils.GetLongitudeRadPerGrid(lat, segmentCnt);

                // 按方向混合经向与纬向每格长度
                float ax = dx / flat, ay = dy / flat;
                // The two per-grid lengths are mixed by the belt's unit direction: a belt along x
                // gets lonGridLen, one along y gets latGridLen, a diagonal gets a weighted root of
                // both.
                float gridLen = (float)Math.Sqrt(ax * ax * lonGridLen * lonGridLen + ay * ay * latGridLen * latGridLen);
                if (gridLen < 0.0001f) return 1.8f;

                // Example: a gridLen of 1.2 gives 2.3022 / 1.2 = 1.9185; results below 1, or NaN,
                // become 1.
                float limit = maxWorldLen / gridLen;
                if (float.IsNaN(limit) || limit < 1f) limit = 1f;
                return (float)Math.Round(limit, 4);
            }
            catch { return 1.8f; }
        }

        /// <summary>收集与 start 相连的带子链条并按上限重新分段；"逐格存储"的带子交给 MergePerCellChain。</summary>
        private void MergeBeltChain(BlueprintBuilding start, List<BlueprintBuilding> belts, Dictionary<long, BlueprintBuilding> byPos, HashSet<BlueprintBuilding> used, float maxLen, List<BlueprintBuilding> output, Dictionary<BlueprintBuilding, BlueprintBuilding> replaced, HashSet<BlueprintBuilding> linkedIn)
        {
            // "逐格存储"的带子：长度为零，按格坐标找相邻带子
            bool perCell = BeltLen(start) < 0.0001f;

            // 1) 收集连续的带子链条
            var chain = new List<BlueprintBuilding>();
            // Per-cell belts are grouped by grid position through byPos; other belts are followed
            // through their input and output links.
            if (perCell)
            {
                chain = BuildPerCellRun(start, byPos, used);
            }
            else
            {
                chain.Add(start);
                used.Add(start);

                // 沿 outputObj 向后
                var cur = start;
                // Walks downstream. It stops at a missing or non-belt neighbour, a belt already
                // used, a gap wider than 0.02 between ends, or a change of direction from the seed
                // belt.
                while (true)
                {
                    var nx = cur.outputObj;
                    if (nx == null || !IsBelt(nx) || used.Contains(nx)) break;
                    // Links count as continuous only if the ends meet within 0.02 (squared
                    // distance 0.0004). Branches and merges usually fail this and split the chain;
                    // so does a belt pointing another way, as merged segments are laid straight.
                    if ((P(nx) - P2(cur)).sqrMagnitude > 0.0004f) break; // 端点不重叠（分支/汇流）则切段
                    // Direction is compared with the seed belt rather than the previous one, so
                    // slow drift cannot build up into a bend.
                    if ((Dir(nx) - Dir(start)).sqrMagnitude > 0.0004f) break; // 方向改变（拐弯）则切段
                    chain.Add(nx);
                    used.Add(nx);
                    cur = nx;
                }
                // 沿 inputObj 向前
                cur = start;
                // Walks upstream, checking that the previous belt's end meets the current belt's
                // start, and puts each belt at the front so the chain stays in flow order.
                while (true)
                {
                    var nx = cur.inputObj;
                    if (nx == null || !IsBelt(nx) || used.Contains(nx)) break;
                    if ((P(cur) - P2(nx)).sqrMagnitude > 0.0004f) break;
                    if ((Dir(nx) - Dir(start)).sqrMagnitude > 0.0004f) break;
                    chain.Insert(0, nx);
                    used.Add(nx);
                    cur = nx;
                }
            }

            // 2) 逐格存储的带子按格合并
            if (perCell)
            {
                MergePerCellChain(chain, maxLen, output, replaced, linkedIn);
                return;
            }

            // 3) 累计总长度；不超过上限则原样输出
            Vector3 sp = P(chain[0]), ep = P2(chain[0]);
            Vector3 seg = ep - sp;

            // 总长
            float total = 0f;
            foreach (var b in chain) total += BeltLen(b);

            // Chains already within the limit, or with a zero-length head belt, are passed
            // through unchanged.
            if (seg.sqrMagnitude < 0.00000001f || total <= maxLen)
            {
                output.AddRange(chain);
                return;
            }

            // 4) 按半格取整总长度与单段上限
            int totalHalves = (int)Math.Round(total / 0.5);
            // 单段可分配的半格数
            int maxHalves = (int)Math.Floor(maxLen / 0.5);
            // Chains whose limit is under half a grid, or whose total rounds to fewer than two
            // halves, are left unchanged.
            if (maxHalves < 1 || totalHalves < 2) { output.AddRange(chain); return; }

            // 5) 总长度均分到尽量少的段，各段半格数差 ≤ 1
            int segCount = (int)Math.Ceiling((double)totalHalves / maxHalves);            // 段数
            // Example: a total of 4.3 rounds to 9 halves and a 1.8 limit allows 3 halves, giving
            // ceil(9/3) = 3 segments of 1.5. A total of 5.0 is 10 halves, giving 4 segments of 3,
            // 3, 2 and 2 halves. The rounded total can differ slightly from the measured one.
            int baseHalves = totalHalves / segCount, rem = totalHalves % segCount;        // 每段基础半格数，前 rem 段各多 1
            Vector3 step = seg.normalized * 0.5f;                                         // 半格步长

            // 6) 生成新的带子，样式取自对应位置的原带子
            var merged = new List<BlueprintBuilding>();
            int acc = 0;
            for (int s = 0; s < segCount; s++)
            {
                // The first rem segments take one extra half, so segment lengths differ by at most
                // one half.
                int len = baseHalves + (s < rem ? 1 : 0);
                // Style (item, model, rotation, filter, parameters) comes from the original belt at the
                // same relative position along the chain. The index is clamped to the last element.
                var refBelt = chain[Math.Min((int)((double)acc / totalHalves * chain.Count), chain.Count - 1)];
                // Example for the style belt: with 9 halves over 4 original belts, a segment
                // starting at acc = 6 picks chain[(6/9)·4 = 2.67 → 2]. Links and index are left at
                // their defaults here; Rechain and DoBeltMerge set them.
                merged.Add(new BlueprintBuilding
                {
                    areaIndex = refBelt.areaIndex,
                    localOffset_x = R4(sp.x + step.x * acc), localOffset_y = R4(sp.y + step.y * acc), localOffset_z = R4(sp.z + step.z * acc),
                    localOffset_x2 = R4(sp.x + step.x * (acc + len)), localOffset_y2 = R4(sp.y + step.y * (acc + len)), localOffset_z2 = R4(sp.z + step.z * (acc + len)),
                    pitch = refBelt.pitch, yaw = refBelt.yaw, tilt = refBelt.tilt,
                    itemId = refBelt.itemId, modelIndex = refBelt.modelIndex, filterId = refBelt.filterId, parameters = refBelt.parameters
                });
                // acc counts halves already laid, so the next segment starts exactly where this
                // one ends.
                acc += len;
            }

            // Rechain needs merged and chain in the same flow order, which both have because both
            // start at chain[0].
            Rechain(merged, chain, replaced);
            output.AddRange(merged);
        }

        /// <summary>合并逐格存储的直线带子：保留首尾与分支/汇入点，其间按不超过 maxLen 的等间距补点。</summary>
        private void MergePerCellChain(List<BlueprintBuilding> chain, float maxLen, List<BlueprintBuilding> output, Dictionary<BlueprintBuilding, BlueprintBuilding> replaced, HashSet<BlueprintBuilding> linkedIn)
        {
            // Runs of fewer than 3 cells have no interior cell to drop.
            int n = chain.Count;
            if (n < 3) { output.AddRange(chain); return; }

            // The cell spacing comes from the first pair; if those two coincide the next pair is
            // used, and if that also fails the chain is kept as is.
            Vector3 dir = P(chain[1]) - P(chain[0]);
            if (dir.sqrMagnitude < 0.000001f && chain.Count > 2) dir = P(chain[2]) - P(chain[1]);
            if (dir.sqrMagnitude < 0.000001f) { output.AddRange(chain); return; }

            float step = dir.magnitude;             // 每格的世界长度
            Vector3 unitDir = dir.normalized;

            // 必须保留的格：首尾，以及与链外建筑相连的格（含链外单向接入它的分拣器、带子）
            var keepIdx = new HashSet<int> { 0, n - 1 };
            var chainSet = new HashSet<BlueprintBuilding>(chain);
            // Keeps a cell if either link leads outside the chain or something outside links into
            // it one-way; such cells hold the connections that must survive.
            for (int i = 0; i < n; i++)
            {
                var belt = chain[i];
                if ((belt.inputObj != null && !chainSet.Contains(belt.inputObj)) ||
                    (belt.outputObj != null && !chainSet.Contains(belt.outputObj)) || linkedIn.Contains(belt))
                    keepIdx.Add(i);
            }
            var sorted = keepIdx.OrderBy(x => x).ToList();

            var merged = new List<BlueprintBuilding>();
            // For each stretch between two consecutive kept cells, the start cell is kept and new
            // cells are spaced evenly in between. Example with step 1, kept indexes 0 and 7 and
            // limit 1.8: gap 7, lim 1.5, cnt 5, spacing 1.4. New cells go at 1.4, 2.8, 4.2 and
            // 5.6, styled from cells 1, 3, 4 and 6.
            for (int s = 0; s < sorted.Count - 1; s++)
            {
                int start = sorted[s];
                double gap = (sorted[s + 1] - start) * step;   // 两个保留格之间的世界长度
                merged.Add(chain[start]);
                // Stretches already within the limit need no extra cells.
                if (gap <= maxLen) continue;

                // 中间按 0.5 的倍数等间距补点
                double lim = Math.Max(0.5, Math.Floor(Math.Min(maxLen, gap) * 2) / 2);
                int cnt = (int)Math.Ceiling(gap / lim);      // 段数
                double spacing = gap / cnt;                  // 每段长度

                for (int k = 1; k < cnt; k++)
                {
                    double posD = spacing * k;
                    int cIdx = (int)Math.Round(posD / step);
                    var mid = P(chain[start]) + unitDir * (float)posD;
                    var newB = CloneBelt(chain[start + cIdx]);
                    // Both endpoints are set to the same point, so the new cell is zero-length
                    // like the per-cell belts it stands among.
                    SetP(newB, mid);
                    SetP2(newB, mid);
                    merged.Add(newB);
                }
            }
            // The last cell is added after the loop because each stretch adds only its start cell;
            // all kept cells are the original objects, so outside links to them stay valid.
            merged.Add(chain[n - 1]);

            Rechain(merged, chain, replaced);
            output.AddRange(merged);
        }

        /// <summary>从 start 出发，在 8 个方向中找到第一个有同高度、同朝向相邻带子的方向，沿该方向双向延伸。</summary>
        private List<BlueprintBuilding> BuildPerCellRun(BlueprintBuilding start, Dictionary<long, BlueprintBuilding> byPos, HashSet<BlueprintBuilding> used)
        {
            // Cells use doubled, rounded coordinates, so an offset of 1 means half a unit: a belt
            // at x = 3.0 has key x 6, and its +1 neighbour is at x = 3.5. The height and yaw of
            // the start belt are used for every lookup, and yaw must match exactly.
            var run = new List<BlueprintBuilding> { start };
            used.Add(start);
            float z = start.localOffset_z, yaw = start.yaw;

            BlueprintBuilding Neighbor(BlueprintBuilding bb, int dx, int dy)
            {
                long key = BeltCellKeyOf(Mathf.RoundToInt(bb.localOffset_x * 2) + dx, Mathf.RoundToInt(bb.localOffset_y * 2) + dy, z);
                if (byPos.TryGetValue(key, out var nb)) return used.Contains(nb) || nb.yaw != yaw ? null : nb;
                return null;
            }

            // The first direction that has a neighbour fixes the run's axis; the run then extends
            // both ways along it, and other directions are not tried.
            foreach (var dd in new int[][] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 }, new[] { 1, 1 }, new[] { 1, -1 }, new[] { -1, 1 }, new[] { -1, -1 } })
            {
                if (Neighbor(start, dd[0], dd[1]) == null) continue;
                var cur = start;
                while (true) { var nx = Neighbor(cur, dd[0], dd[1]); if (nx == null) break; run.Add(nx); used.Add(nx); cur = nx; }
                cur = start;
                while (true) { var nx = Neighbor(cur, -dd[0], -dd[1]); if (nx == null) break; run.Insert(0, nx); used.Add(nx); cur = nx; }
                break;
            }
            // The run is ordered along the grid direction; when its links flow the other way it is
            // turned round, so Rechain keeps the flow.
            if (run.Count > 1 && (run[0].inputObj == run[1] || run[1].outputObj == run[0])) run.Reverse();
            return run;
        }

        private static long BeltCellKey(BlueprintBuilding b)
        {
            // Cell key of a belt from its start position, built the same way as the neighbour
            // lookups in BuildPerCellRun.
            return BeltCellKeyOf(Mathf.RoundToInt(b.localOffset_x * 2f), Mathf.RoundToInt(b.localOffset_y * 2f), b.localOffset_z);
        }
        private static long BeltCellKeyOf(int x2, int y2, float z)
        {
            int zi = (int)Mathf.Round(z * 0.75f);   // 高度分档
            // Packs x into the bits from 42 up, y into the bits from 20 up and the height band
            // into the low bits; distinct cells get distinct keys while each shifted value stays
            // non-negative and inside its bit width.
            return ((long)(x2 + 40000) << 42) | ((long)(y2 + 40000) << 20) | (uint)(zi + 5000);
        }

        /// <summary>新链条内顺序相连，首尾接回原链条外的带子；被去掉的原带子记下替代它的新带子。</summary>
        private static void Rechain(List<BlueprintBuilding> kept, List<BlueprintBuilding> chain, Dictionary<BlueprintBuilding, BlueprintBuilding> replaced)
        {
            // Links the kept belts in sequence and connects the first to whatever fed chain[0] and
            // the last to whatever chain's last belt fed.
            if (kept.Count == 0) return;
            for (int i = 0; i < kept.Count; i++)
            {
                kept[i].outputObj = i + 1 < kept.Count ? kept[i + 1] : chain[chain.Count - 1].outputObj;
                kept[i].inputObj = i > 0 ? kept[i - 1] : chain[0].inputObj;
            }
            // Both lists run along the chain from chain[0]'s start. An old belt that is gone is
            // replaced by the last kept belt that starts at or before it, so that outside links to
            // it can be moved there.
            int k = 0;
            Vector3 head = P(chain[0]);
            foreach (var old in chain)
            {
                // Maps each old belt to the last kept belt that starts no farther from the head
                // than it does (0.001 tolerance). Example: old belts at distances 0, 1, 2 and 3,
                // kept belts at 0 and 2. The belt at 1 maps to the kept belt at 0, the one at 3
                // maps to the kept belt at 2, and belts that are themselves kept get no entry.
                float d = (P(old) - head).magnitude + 0.001f;
                while (k + 1 < kept.Count && (P(kept[k + 1]) - head).magnitude <= d) k++;
                if (kept[k] != old) replaced[old] = kept[k];
            }
        }

        /// <summary>
        /// P is a building's start point and P2 its end point, in blueprint-local offsets.
        /// </summary>
        private static Vector3 P(BlueprintBuilding b) { return new Vector3(b.localOffset_x, b.localOffset_y, b.localOffset_z); }
        private static Vector3 P2(BlueprintBuilding b) { return new Vector3(b.localOffset_x2, b.localOffset_y2, b.localOffset_z2); }
        /// <summary>
        /// Unity returns a zero vector when normalising a near-zero vector, so zero-length belts
        /// have a zero direction.
        /// </summary>
        private static Vector3 Dir(BlueprintBuilding b) { return (P2(b) - P(b)).normalized; }
        /// <summary>
        /// The setters round each coordinate to 4 decimals, like every other position write in this
        /// class.
        /// </summary>
        private static void SetP(BlueprintBuilding b, Vector3 v) { b.localOffset_x = R4(v.x); b.localOffset_y = R4(v.y); b.localOffset_z = R4(v.z); }
        private static void SetP2(BlueprintBuilding b, Vector3 v) { b.localOffset_x2 = R4(v.x); b.localOffset_y2 = R4(v.y); b.localOffset_z2 = R4(v.z); }
        private static float BeltLen(BlueprintBuilding b) { return Vector3.Distance(P(b), P2(b)); }

        /// <summary>
        /// Copies style only; position, index and links stay at their defaults for the caller to
        /// set. The parameters array is assigned by reference, so the clone and the source share
        /// it.
        /// </summary>
        private static BlueprintBuilding CloneBelt(BlueprintBuilding src)
        {
            return new BlueprintBuilding
            {
                areaIndex = src.areaIndex, pitch = src.pitch, yaw = src.yaw, tilt = src.tilt,
                itemId = src.itemId, modelIndex = src.modelIndex, filterId = src.filterId, parameters = src.parameters
            };
        }

        private void Commit(BlueprintData bp, string message)
        {
            // If CheckBuildingData throws, _bp is not replaced and the caller's catch reports the
            // error.
            bp.CheckBuildingData();
            _bp = bp;
            _bpDesc = $"当前蓝图 | 建筑 {bp.buildings.Length} 个";
            AnalyzeBelts();
            // Set after AnalyzeBelts, so the edit's message is what the status line shows.
            _status = message + "；确认无误后请点\"写回剪贴板\"";
        }

        /// <summary>
        /// Restores a fresh clone, so _bpOriginal stays intact for later restores. Unlike edits,
        /// this also writes to the clipboard at once.
        /// </summary>
        private void RestoreOriginal()
        {
            if (_bpOriginal == null) { _status = "没有可还原的原始蓝图（请先读取）"; return; }
            try
            {
                _bp = _bpOriginal.Clone();
                _bp.CheckBuildingData();
                _bpDesc = $"已还原原始蓝图 | 建筑 {_bp.buildings.Length} 个";
                AnalyzeBelts();
                GUIUtility.systemCopyBuffer = _bp.ToBase64String();
                _status = "已还原原始蓝图并放回剪贴板";
            }
            catch (Exception e) { _status = "还原异常：" + e.Message; }
        }

        // ---------------- 传送带探测（并记录蓝图 itemId 分布）----------------
        private void AnalyzeBelts()
        {
            // Counts buildings per item id, measures belt lengths, logs the id distribution on
            // every call, then rebuilds the production analysis. With no blueprint it returns
            // before BuildAnalysis, so ReadFromClipboard clears the analysis lines itself.
            _beltStat = "";
            if (_bp?.buildings == null) return;

            int belts = 0, zeroLength = 0;   // 传送带段数 & 首尾重合段数
            // minLen starts at the float maximum and is shown only when at least one belt was
            // found.
            float minLen = float.MaxValue, maxLen = 0f;
            var counts = new Dictionary<int, int>();   // 蓝图物品ID分布，用于探测传送带
            var models = new Dictionary<int, int>();   // 物品ID对应的模型

            foreach (var b in _bp.buildings)
            {
                if (!counts.ContainsKey(b.itemId)) counts[b.itemId] = 0;
                counts[b.itemId]++;
                if (!models.ContainsKey(b.itemId)) models[b.itemId] = b.modelIndex;

                if (IsBelt(b))
                {
                    belts++;
                    float wlen = BeltLen(b);
                    if (wlen < 0.0001f) zeroLength++;
                    if (wlen < minLen) minLen = wlen;
                    if (wlen > maxLen) maxLen = wlen;
                }
            }

            try
            {
                foreach (var kv in counts.OrderBy(p => p.Key))
                    Logger.Log(LogLevel.Info, $"[蓝图诊断] itemId={kv.Key} × {kv.Value}，modelIndex={models[kv.Key]}，isBelt={IsBeltByModel(models[kv.Key])}");
            }
            catch { }

            var keys = counts.OrderBy(p => p.Key).Select(p => p.Key + "×" + p.Value).ToList();
            // When every belt is zero-length the blueprint is reported as per-cell; with no belts
            // at all the item-id distribution is shown to help find them.
            if (belts > 0)
                _beltStat = zeroLength == belts
                    ? $"探测到传送带 {belts} 段（逐格存储，方向由朝向决定）"
                    : $"探测到传送带 {belts} 段，长度 {minLen:F4} ~ {maxLen:F4}（其中首尾重合 {zeroLength} 段）";
            else
                _beltStat = "未探测到传送带；蓝图物品ID分布: " + string.Join(", ", keys);
            BuildAnalysis();
        }

        // ---------------- 产线分析 ----------------
        private void BuildAnalysis()
        {
            // Groups machines by recipe and reads belt capacity and inserter speed from the first
            // belt and the first inserter found. It then derives per-minute output and consumption
            // and sums them per item.
            _analysisLines.Clear();
            if (_bp?.buildings == null) return;
            try
            {
                int beltCount = 0, inserterCount = 0;
                float beltCap = 0f; string beltName = null;
                float inserterSpeed = 0f;
                var groups = new Dictionary<int, int>();               // recipeId → 机器台数
                var assemblerSpeeds = new Dictionary<int, float>();    // recipeId → 机器速度倍率
                var assemblerSpeedUp = new Dictionary<int, bool>();    // recipeId → 是否"加速生产"（parameters[0] == 1）
                foreach (var b in _bp.buildings)
                {
                    var model = LDB.models.Select(b.modelIndex);
                    var pd = model?.prefabDesc;
                    if (pd == null) continue;
                    if (pd.isBelt)
                    {
                        beltCount++;
                        // Capacity per second is beltSpeed × 6: a beltSpeed of 1 gives 6/s, shown
                        // as 360/min.
                        if (beltCap < 0.01f) { beltCap = pd.beltSpeed * 6f; beltName = LDB.items.Select(b.itemId)?.name; }
                    }
                    else if (pd.isInserter)
                    {
                        inserterCount++;
                        // Example: inserter grade 0 gives 1.5/s and grade 2 gives 1.5 × 4 = 6/s.
                        if (inserterSpeed < 0.01f) inserterSpeed = 1.5f * Mathf.Pow(2f, pd.inserterGrade);
                    }
                    else if (b.recipeId > 0)
                    {
                        // Speed and the speed-up flag come from the first machine seen for each
                        // recipe; later machines with the same recipe only add to the count.
                        if (!groups.ContainsKey(b.recipeId)) { groups[b.recipeId] = 0; assemblerSpeeds[b.recipeId] = pd.assemblerSpeed / 10000f;
                            assemblerSpeedUp[b.recipeId] = b.parameters != null && b.parameters.Length > 0 && b.parameters[0] == 1; }
                        groups[b.recipeId]++;
                    }
                }

                if (beltCount > 0 && beltCap > 0.01f) _analysisLines.Add($"◆ 传送带：{beltName} × {beltCount}，单带带宽 {beltCap * 60f:F0}/min");
                if (inserterCount > 0 && inserterSpeed > 0.01f) _analysisLines.Add($"◆ 分拣器：× {inserterCount}，单个约 {inserterSpeed:F1}/s，合计搬运上限 {inserterCount * inserterSpeed * 60f:F0}/min");

                // 配方机汇总：机器速度与增产加成
                float incBonus = IncBonus[Mathf.Clamp(_incTier, 0, IncBonus.Length - 1)];
                string incLabel = IncTierNames[Mathf.Clamp(_incTier, 0, IncTierNames.Length - 1)];
                if (_incTier > 0) _analysisLines.Add($"◆ 增产剂按 {incLabel} 计算（加成 +{incBonus * 100f:F0}%），策略取自蓝图机器设置");

                var outputs = new Dictionary<int, double>();
                var inputs = new Dictionary<int, double>();
                foreach (var kv in groups)
                {
                    RecipeProto rp = LDB.recipes.Select(kv.Key);
                    if (rp == null) continue;
                    bool speedUp = assemblerSpeedUp.TryGetValue(kv.Key, out var on) && on;
                    // 每轮耗时（秒）
                    double roundSeconds = rp.TimeSpend / 60.0 / Math.Max(0.01, assemblerSpeeds[kv.Key]);
                    // Speed-up mode shortens each round by the proliferator bonus (MK3: 1 s
                    // becomes 0.5 s). Otherwise the bonus multiplies outputs only, through
                    // outputBonus; inputs are never multiplied.
                    if (speedUp && incBonus > 0f) roundSeconds /= 1.0 + incBonus;
                    // Round time is floored at 0.01 s so rates stay finite.
                    roundSeconds = Math.Max(0.01, roundSeconds);
                    double outputBonus = !speedUp && incBonus > 0f ? 1.0 + incBonus : 1.0;
                    // Example: TimeSpend 60 is 1 s, and assemblerSpeed 15000 is 1.5×, so a round
                    // takes 0.667 s. At MK3 with speed-up it takes 0.333 s, and 4 machines run 720
                    // rounds/min. Without speed-up they run 360 rounds/min with output doubled, so
                    // 1 result per round gives 720/min either way.
                    double roundsPerMinute = 60.0 / roundSeconds * kv.Value;  // 全部机器每分钟轮数
                    string incNote = _incTier == 0 ? "" : speedUp ? "［加速生产］" : "［额外产出］";
                    _analysisLines.Add($"◇ {rp.Name} × {kv.Value} 台{incNote}：每分钟 {roundsPerMinute:F1} 轮");
                    // Results and Items are read two entries at a time, the first as item id and
                    // the second as count; an unpaired last entry is skipped.
                    for (int i = 0; i + 1 < rp.Results.Length; i += 2)
                    {
                        double allAmount = rp.Results[i + 1] * roundsPerMinute * outputBonus;
                        outputs[rp.Results[i]] = outputs.GetValueOrDefault(rp.Results[i]) + allAmount;
                        _analysisLines.Add($"    产出 {ItemName(rp.Results[i])}：{allAmount:F1}/min");
                    }
                    for (int i = 0; i + 1 < rp.Items.Length; i += 2)
                    {
                        double allAmount = rp.Items[i + 1] * roundsPerMinute;
                        inputs[rp.Items[i]] = inputs.GetValueOrDefault(rp.Items[i]) + allAmount;
                        _analysisLines.Add($"    消耗 {ItemName(rp.Items[i])}：{allAmount:F1}/min");
                    }
                }

                if (outputs.Count + inputs.Count > 0)
                {
                    _analysisLines.Add("── 汇总 ──");
                    foreach (var kv in outputs.OrderBy(p => p.Key)) _analysisLines.Add($"总产出 {ItemName(kv.Key)}：{kv.Value:F1}/min");
                    foreach (var kv in inputs.OrderBy(p => p.Key))
                    {
                        _analysisLines.Add($"总消耗 {ItemName(kv.Key)}：{kv.Value:F1}/min");
                        if (beltCap > 0.01f)
                        {
                            // Example: consuming 720/min on a belt carrying 360/min gives 2.00
                            // full belts.
                            double ratio = kv.Value / (beltCap * 60.0);
                            _analysisLines.Add($"    供给需要 ≈ {ratio:F2} 条满带（{beltName ?? "传送带"}）");
                        }
                    }
                }
                // Blueprints with no belts, inserters or recipe machines get a single placeholder
                // line.
                if (_analysisLines.Count == 0) _analysisLines.Add("蓝图里没有可分析的配方机器");
            }
            catch (Exception e) { _analysisLines.Add("分析异常：" + e.Message); }
        }

        /// <summary>
        /// Formats "name(id)"; an unknown id or a failed lookup gives a generic label with the id.
        /// </summary>
        private static string ItemName(int itemId)
        {
            try
            {
                ItemProto p = LDB.items.Select(itemId);
                return p != null ? (p.name + "(" + itemId + ")") : ("物品" + itemId);
            }
            catch { return "物品" + itemId; }
        }

        private void DrawAnalysis()
        {
            GUILayout.BeginHorizontal(GUILayout.Height(24));
            GUILayout.Label("增产剂等级（用于计算产耗）", GUILayout.Height(24));
            // Each press cycles the tier 0 → 1 → 2 → 3 → 0 and rebuilds the analysis at once.
            if (GUILayout.Button(IncTierNames[Mathf.Clamp(_incTier, 0, IncTierNames.Length - 1)], GUILayout.Width(70), GUILayout.Height(24)))
            { _incTier = (_incTier + 1) % IncTierNames.Length; BuildAnalysis(); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (_analysisLines.Count == 0) { GUILayout.Label("读取蓝图后自动分析产线。"); return; }
            foreach (var line in _analysisLines)
            {
                // Header lines are recognised by their leading markers and drawn boxed.
                if (line.StartsWith("◆") || line.StartsWith("──") || line.StartsWith("◇"))
                    GUILayout.Label(line, GUI.skin.box);
                else
                    GUILayout.Label(line);
            }
        }

        /// <summary>按建筑的 modelIndex 判定是否传送带。</summary>
        private static bool IsBeltByModel(int modelIndex)
        {
            // Used only for the diagnostic log line; a failed lookup counts as not a belt.
            try
            {
                var model = LDB.models.Select(modelIndex);
                return model?.prefabDesc != null && model.prefabDesc.isBelt;
            }
            catch { return false; }
        }

        // ---------------- 与游戏蓝图系统互通 ----------------

        /// <summary>把当前蓝图的副本放进游戏的蓝图粘贴工具，作为粘贴预览。前提是已读取蓝图并打开过蓝图界面。</summary>
        private void ApplyToPasteTool()
        {
            if (!RequireBlueprint()) return;
            try
            {
                // Prefers the inspector cached by the read-button routine, otherwise searches for
                // an active one.
                var inspector = _inspector != null ? _inspector : UnityEngine.Object.FindObjectOfType<UIBlueprintInspector>();
                if (inspector == null || _fiPasteTool == null)
                { _status = "未找到蓝图粘贴工具（请先打开蓝图界面）"; return; }
                var paste = _fiPasteTool.GetValue(inspector) as BuildTool_BlueprintPaste;
                if (paste == null) { _status = "粘贴工具不可用"; return; }
                // The paste tool gets its own clone, so later edits in this window do not change
                // the previewed blueprint.
                var working = _bp.Clone();
                working.CheckBuildingData();
                paste.blueprint = working;
                // 刷新粘贴预览与界面
                try { paste.ForceDetermineBP(); } catch { }
                try { paste.RefreshBlueprintUI(); } catch { }
                _status = $"已替换粘贴工具中的蓝图（建筑 {working.buildings.Length} 个）";
            }
            catch (Exception e) { _status = "应用异常：" + e.Message; }
        }

        private bool RequireBlueprint()
        {
            // Every edit and the preview need a loaded blueprint with a building array.
            if (_bp == null || _bp.buildings == null)
            { _status = "请先从剪贴板读取蓝图"; return false; }
            return true;
        }

        /// <summary>
        /// Rounds to 4 decimals: 1.23456 gives 1.2346.
        /// </summary>
        private static float R4(float v) { return (float)Math.Round(v, 4); }
    }
}
