/*
 * Shows one list row: Init sets the label and row index and wires the item's Button to pass that
 * index to a callback. The highlight is stretched over the row, kept out of raycasts and placed
 * under the label, then shown or hidden by SetSelected.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ListBoxItem : MonoBehaviour
{
    [SerializeField] TMP_Text label;
    [SerializeField] Graphic highlight; // Image未使用でも型OK

    public int Index { get; private set; }
    public string NameText => label ? label.text : null;
    public string filePath;

    // オーナーから呼ばれる初期化
    public void Init(string text, int index, Action<int> onClick)
    {
        Index = index;
        if (label) label.text = text;

        // 自分のButtonを取得（無ければ何もしない）
        if (TryGetComponent(out Button btn))
        {
            // Clearing first keeps a repeated Init from stacking click handlers, so one click
            // calls the callback once.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => onClick?.Invoke(Index));
        }

        EnsureHighlightReady();
        SetSelected(false);
    }

    public void SetSelected(bool sel)
    {
        if (!highlight) return;

        // まず見えるかどうか
        highlight.gameObject.SetActive(sel);

        // 念のためアルファを保証（見えない事故対策）
        if (sel && highlight.color.a < 0.05f)
        {
            // For example, an alpha of 0 becomes 0.25, while an alpha of 0.05 or more is left as
            // set.
            var c = highlight.color; c.a = 0.25f; highlight.color = c;
        }
    }

    // ★ 見えない原因を潰すための安全セットアップ
    void EnsureHighlightReady()
    {
        if (!highlight) return;

        // 0) 親いっぱいにストレッチ
        var rt = highlight.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        // 1) raycast不要
        highlight.raycastTarget = false;

        // 2) RawImage なら白テクスチャを必ず設定
        if (highlight is RawImage raw)
        {
            if (raw.texture == null)
                raw.texture = Texture2D.whiteTexture;
            // （必要なら色はインスペクタで決めとく）
        }

        // 3) 兄弟順：ラベルの直前へ（= ハイライトが下、テキストが上）
        if (label)
        {
            var idx = label.transform.GetSiblingIndex();
            // The highlight takes the label's slot and the label then moves last, so the label
            // draws over the highlight.
            highlight.transform.SetSiblingIndex(Mathf.Max(0, idx));
            label.transform.SetAsLastSibling();
        }

        // 4) 最初は非表示
        highlight.gameObject.SetActive(false);
    }
}
