// Stand-in for the game's UI (UIRoot, UIBlueprintInspector, BuildTool_BlueprintPaste), which no
// registry serves: the UI root with its overlay canvas, the blueprint panel with its copy button
// and paste tool, and a paste tool whose preview is the blueprint handed to it.
using UnityEngine;
using UnityEngine.UI;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public Canvas overlayCanvas;

    private void Awake()
    {
        instance = this;
        var canvas = new GameObject("Overlay Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform, false);
        overlayCanvas = canvas.GetComponent<Canvas>();
    }
}

/// <summary>The blueprint panel; it builds its own copy button and paste tool.</summary>
public class UIBlueprintInspector : MonoBehaviour
{
    private RectTransform copyBtnTrans;
    private Text copyBtnText;
    private BuildTool_BlueprintPaste pasteBuildTool;

    private void Awake()
    {
        var button = new GameObject("Copy Button", typeof(RectTransform), typeof(Image), typeof(Button));
        button.transform.SetParent(transform, false);
        copyBtnTrans = button.GetComponent<RectTransform>();
        copyBtnTrans.anchorMin = copyBtnTrans.anchorMax = new Vector2(1, 0);
        copyBtnTrans.sizeDelta = new Vector2(80, 26);
        copyBtnTrans.anchoredPosition = new Vector2(-50, 30);
        var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
        label.transform.SetParent(copyBtnTrans, false);
        copyBtnText = label.GetComponent<Text>();
        copyBtnText.text = "复制";
        pasteBuildTool = new BuildTool_BlueprintPaste();
    }
}

public class BuildTool_BlueprintPaste
{
    public BlueprintData blueprint;
    /// <summary>The blueprint the paste preview shows.</summary>
    public BlueprintData preview;
    /// <summary>What the paste tool's panel says.</summary>
    public string uiText = "";

    public void ForceDetermineBP() => preview = blueprint;
    public void RefreshBlueprintUI() => uiText = preview == null ? "" : $"粘贴预览：{preview.shortDesc} | 建筑 {preview.buildings.Length} 个";
}
