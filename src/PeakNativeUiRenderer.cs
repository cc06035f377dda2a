/*
 * Draws rectangles, textures and text for an immediate-mode GUI loop by reusing pooled Unity UI
 * objects on a hidden, scene-persistent screen-space overlay canvas. RawImage and TextMeshProUGUI
 * are looked up by name at run time and driven only through reflected properties, so the class
 * loads even when either assembly is absent; in that case the capability properties report false
 * so a caller can draw another way. Each repaint pass is bracketed by BeginGuiFrame, which rewinds
 * the slot cursors, and EndGuiFrame, which deactivates every pooled object that the pass's draw
 * calls did not claim. Text also needs a font found by a name scan and a cloned material with
 * outline, underlay and glow stripped. The font and material are dropped, along with the canvas,
 * on scene reset or disposal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace PeakTTS
{
    internal sealed class PeakNativeUiRenderer : IDisposable
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Pooled image objects in draw order: the slot at index i is reused by the i-th DrawRect
        /// or DrawTexture call of each repaint pass.
        /// </summary>
        private readonly List<VisualSlot> _visualSlots = new List<VisualSlot>();
        /// <summary>
        /// Pooled text objects, indexed the same way by DrawText calls.
        /// </summary>
        private readonly List<TextSlot> _textSlots = new List<TextSlot>();

        /// <summary>
        /// Set by ResolveTypes and null until the RawImage type can be found. Any property handle
        /// may stay null if that member is missing, and SetValue then skips it.
        /// </summary>
        private Type _rawImageType;
        private PropertyInfo _rawImageTextureProperty;
        private PropertyInfo _rawImageColorProperty;
        private PropertyInfo _rawImageRaycastProperty;

        /// <summary>
        /// TextMeshPro component type and its reflected members, resolved the same way.
        /// </summary>
        private Type _tmpTextType;
        private PropertyInfo _tmpTextProperty;
        private PropertyInfo _tmpFontProperty;
        private PropertyInfo _tmpFontSharedMaterialProperty;
        private PropertyInfo _tmpFontSizeProperty;
        private PropertyInfo _tmpColorProperty;
        private PropertyInfo _tmpAlignmentProperty;
        private PropertyInfo _tmpWordWrapProperty;
        private PropertyInfo _tmpRaycastProperty;
        private PropertyInfo _tmpRichTextProperty;
        private PropertyInfo _tmpAutoSizingProperty;
        /// <summary>
        /// Font asset chosen by TryDiscoverNativeFont. Together with _nativeMaterial it gates
        /// CanRenderNativeText.
        /// </summary>
        private UnityEngine.Object _nativeFont;
        private Material _nativeMaterial;
        /// <summary>
        /// True when _nativeMaterial was cloned here, so ReleaseNativeMaterial must destroy it.
        /// </summary>
        private bool _ownsNativeMaterial;
        private PropertyInfo _tmpMaterialForRenderingProperty;

        private GameObject _canvasObject;
        private Canvas _canvas;
        private Transform _visualRoot;
        private Transform _textRoot;
        /// <summary>
        /// Next free slot index for the current repaint pass. BeginGuiFrame sets it to 0, each draw
        /// advances it by one, and EndGuiFrame hides every slot from it onward.
        /// </summary>
        private int _visualCursor;
        private int _textCursor;
        /// <summary>
        /// Unscaled time before which another font scan is skipped. A value of 0 lets the next scan
        /// run at once.
        /// </summary>
        private float _nextFontScanAt;
        private bool _loggedFontReady;
        /// <summary>
        /// Makes sure the missing-types warning is logged at most once per instance.
        /// </summary>
        private bool _loggedMissingUi;
        /// <summary>
        /// Upper pool sizes that WarmUp grows the pools to. Draw calls can still grow the pools
        /// past these.
        /// </summary>
        private const int WarmVisualSlots = 48;
        private const int WarmTextSlots = 24;

        internal PeakNativeUiRenderer(ManualLogSource log)
        {
            _log = log;
            // Types are looked up now if their assemblies are already loaded. The getters retry
            // later if they are not.
            ResolveTypes();
        }

        internal bool CanRenderVisuals
        {
            get
            {
                // Retried on each read so types that load after construction are picked up.
                // Reading this property also creates the canvas when it is missing.
                ResolveTypes();
                return _rawImageType != null && EnsureCanvas();
            }
        }

        internal bool CanRenderNativeText
        {
            get
            {
                // Requires the canvas plus a discovered font and material. It never starts a font
                // scan itself.
                return CanRenderVisuals
                       && _tmpTextType != null
                       && _nativeFont != null
                       && _nativeMaterial != null;
            }
        }

        internal void WarmUp()
        {
            // Only repaint events touch the pools, matching BeginGuiFrame and EndGuiFrame. Layout
            // and input events return at once.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            ResolveTypes();
            if (_rawImageType == null || !EnsureCanvas())
            {
                return;
            }

            // At most three visual slots are prepared per pass, spreading object creation over
            // frames. Inactive existing slots are reused first, then new ones are appended until
            // the pool holds 48.
            int remaining = 3;
            for (int i = 0; i < _visualSlots.Count && remaining > 0; i++)
            {
                VisualSlot slot = _visualSlots[i];
                if (slot?.Object == null || slot.Object.activeSelf)
                {
                    continue;
                }

                PrepareWarmVisual(slot);
                remaining--;
            }

            while (remaining > 0 && _visualSlots.Count < WarmVisualSlots)
            {
                PrepareWarmVisual(GetVisualSlot(_visualSlots.Count));
                remaining--;
            }

            // Raising the cursor to the pool size keeps EndGuiFrame from hiding the warmed slots
            // this pass. Any draw later in the same pass takes a slot past them.
            _visualCursor = Math.Max(_visualCursor, _visualSlots.Count);

            // Text warm-up needs a font and material, so it waits until discovery succeeds.
            if (!CanRenderNativeText)
            {
                return;
            }

            // Only one text slot per pass, with the same reuse-then-grow order and a cap of 24.
            remaining = 1;
            for (int i = 0; i < _textSlots.Count && remaining > 0; i++)
            {
                TextSlot slot = _textSlots[i];
                if (slot?.Object == null || slot.Object.activeSelf)
                {
                    continue;
                }

                PrepareWarmText(slot);
                remaining--;
            }

            while (remaining > 0 && _textSlots.Count < WarmTextSlots)
            {
                PrepareWarmText(GetTextSlot(_textSlots.Count));
                remaining--;
            }

            _textCursor = Math.Max(_textCursor, _textSlots.Count);
        }

        private void PrepareWarmVisual(VisualSlot slot)
        {
            if (slot?.Object == null)
            {
                return;
            }

            // Shows a 1×1 transparent white image at the top-left corner, so the slot is active
            // and laid out but shows nothing.
            ConfigureRect(slot.RectTransform, new Rect(0f, 0f, 1f, 1f));
            SetValue(_rawImageTextureProperty, slot.RawImage, Texture2D.whiteTexture);
            SetValue(_rawImageColorProperty, slot.RawImage, Color.clear);
            SetValue(_rawImageRaycastProperty, slot.RawImage, false);
            if (!slot.Object.activeSelf)
            {
                slot.Object.SetActive(true);
            }
        }

        private void PrepareWarmText(TextSlot slot)
        {
            if (slot?.Object == null)
            {
                return;
            }

            ConfigureRect(slot.RectTransform, new Rect(0f, 0f, 2f, 2f));
            // Fills the mesh with every ASCII letter and digit plus fixed words. At size 1, in a
            // 2×2 rect with alpha 0.001, it stays practically invisible while active.
            SetValue(_tmpTextProperty, slot.Text, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 PeakTTS Voice Language Speaking SHOUTING");
            SetValue(_tmpFontProperty, slot.Text, _nativeFont);
            if (_tmpFontSharedMaterialProperty != null && _tmpFontSharedMaterialProperty.CanWrite)
            {
                SetValue(_tmpFontSharedMaterialProperty, slot.Text, _nativeMaterial);
            }
            SetValue(_tmpFontSizeProperty, slot.Text, 1f);
            SetValue(_tmpColorProperty, slot.Text, new Color(1f, 1f, 1f, 0.001f));
            SetValue(_tmpWordWrapProperty, slot.Text, false);
            SetValue(_tmpRaycastProperty, slot.Text, false);
            SetValue(_tmpRichTextProperty, slot.Text, false);
            SetValue(_tmpAutoSizingProperty, slot.Text, false);
            if (!slot.Object.activeSelf)
            {
                slot.Object.SetActive(true);
            }
        }

        internal void TryDiscoverNativeFont(bool allowScan)
        {
            // Returns early only once text can fully render, so a missing canvas alone also allows
            // a rescan.
            if (CanRenderNativeText)
            {
                return;
            }

            if (!allowScan || Time.unscaledTime < _nextFontScanAt)
            {
                return;
            }

            // Throttles scans to one per two seconds of unscaled time, so a zero time scale does
            // not stop discovery. For example, a scan at 10.0 blocks further scans until 12.0.
            _nextFontScanAt = Time.unscaledTime + 2f;
            ResolveTypes();
            if (_tmpTextType == null)
            {
                return;
            }

            try
            {
                // Looks up the font asset type by assembly-qualified name, then lists every loaded
                // instance of it, including ones outside any scene.
                Type fontAssetType = Type.GetType("TMPro.TMP_FontAsset, Unity.TextMeshPro", false);
                UnityEngine.Object[] fonts = fontAssetType == null ? null : Resources.FindObjectsOfTypeAll(fontAssetType);
                if (fonts == null)
                {
                    return;
                }

                foreach (UnityEngine.Object candidate in fonts)
                {
                    // Matches the font by name, with or without spaces and ignoring case. The
                    // first match whose material can be cloned wins, and the loop stops.
                    string name = candidate != null ? candidate.name ?? string.Empty : string.Empty;
                    if (name.IndexOf("DarumaDropOne", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("Daruma Drop One", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // No source text component is passed, so only the font's own material property
                    // can supply the material.
                    Material cleanMaterial = CreateCleanFontMaterial(candidate, null);
                    if (cleanMaterial == null)
                    {
                        continue;
                    }

                    // Destroys any material cloned by an earlier scan before the new one takes its
                    // place.
                    ReleaseNativeMaterial();
                    _nativeFont = candidate;
                    _nativeMaterial = cleanMaterial;
                    _ownsNativeMaterial = true;
                    break;
                }

                // The info line is logged once, until ResetForScene clears the flag.
                if (CanRenderNativeText && !_loggedFontReady)
                {
                    _loggedFontReady = true;
                    _log?.LogInfo("Found PEAK native font '" + _nativeFont.name + "' and created a clean SDF material");
                }
            }
            catch (Exception ex)
            {
                // Reflection or asset lookup failures are logged at debug level and retried on a
                // later scan.
                _log?.LogDebug("PEAK native font is not available yet: " + ex.Message);
            }
        }

        internal void BeginGuiFrame()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Rewinds both cursors so this pass's draws reuse slots from index 0. Objects stay
            // active until EndGuiFrame decides.
            _visualCursor = 0;
            _textCursor = 0;
        }

        internal void EndGuiFrame()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Every slot at or after the cursor went unused this pass and is deactivated. For
            // example, with 10 visual slots and 4 draws, slots 4 to 9 are hidden.
            for (int i = _visualCursor; i < _visualSlots.Count; i++)
            {
                VisualSlot slot = _visualSlots[i];
                if (slot?.Object != null && slot.Object.activeSelf)
                {
                    slot.Object.SetActive(false);
                }
            }

            for (int i = _textCursor; i < _textSlots.Count; i++)
            {
                TextSlot slot = _textSlots[i];
                if (slot?.Object != null && slot.Object.activeSelf)
                {
                    slot.Object.SetActive(false);
                }
            }
        }

        internal bool DrawRect(Rect rect, Color color)
        {
            // Tints Unity's built-in white texture, so the color alone decides what shows.
            return DrawTexture(rect, Texture2D.whiteTexture, color);
        }

        internal bool DrawTexture(Rect rect, Texture texture, Color color)
        {
            // False means the caller must draw some other way. This check also creates the canvas
            // if needed.
            if (!CanRenderVisuals)
            {
                return false;
            }

            // Outside repaint no slot is consumed, yet true is returned so the caller treats the
            // draw as handled for that event.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return true;
            }

            try
            {
                // Slots are children in index order, so call order is sibling order and later
                // draws render over earlier ones.
                VisualSlot slot = GetVisualSlot(_visualCursor++);
                if (slot == null)
                {
                    return false;
                }

                ConfigureRect(slot.RectTransform, rect);
                // Every property is rewritten on each draw because the slot may have shown
                // something else last pass.
                SetValue(_rawImageTextureProperty, slot.RawImage, texture);
                SetValue(_rawImageColorProperty, slot.RawImage, color);
                SetValue(_rawImageRaycastProperty, slot.RawImage, false);
                if (!slot.Object.activeSelf)
                {
                    slot.Object.SetActive(true);
                }

                return true;
            }
            catch (Exception ex)
            {
                _log?.LogDebug("Canvas visual draw failed: " + ex.Message);
                return false;
            }
        }

        internal bool DrawText(Rect rect, string text, float fontSize, TextAnchor alignment, Color color, bool wordWrap)
        {
            if (!CanRenderNativeText)
            {
                return false;
            }

            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return true;
            }

            try
            {
                // Text slots use their own cursor under the text root, so all text draws over all
                // visuals whatever the call order.
                TextSlot slot = GetTextSlot(_textCursor++);
                if (slot == null)
                {
                    return false;
                }

                ConfigureRect(slot.RectTransform, rect);
                // Null text becomes empty. Rich text is turned off below, so any markup in the
                // string shows as typed.
                SetValue(_tmpTextProperty, slot.Text, text ?? string.Empty);
                SetValue(_tmpFontProperty, slot.Text, _nativeFont);
                if (_tmpFontSharedMaterialProperty != null && _tmpFontSharedMaterialProperty.CanWrite)
                {
                    SetValue(_tmpFontSharedMaterialProperty, slot.Text, _nativeMaterial);
                }
                // Sizes below 1 are clamped to 1, so 0 or -5 becomes 1.
                SetValue(_tmpFontSizeProperty, slot.Text, Mathf.Max(1f, fontSize));
                SetValue(_tmpColorProperty, slot.Text, color);
                // Alignment is set by enum name because the TMP enum type is known only through
                // reflection.
                SetEnumValue(_tmpAlignmentProperty, slot.Text, ToTmpAlignment(alignment));
                SetValue(_tmpWordWrapProperty, slot.Text, wordWrap);
                SetValue(_tmpRaycastProperty, slot.Text, false);
                SetValue(_tmpRichTextProperty, slot.Text, false);
                SetValue(_tmpAutoSizingProperty, slot.Text, false);
                if (!slot.Object.activeSelf)
                {
                    slot.Object.SetActive(true);
                }

                return true;
            }
            catch (Exception ex)
            {
                _log?.LogDebug("Native TMP text draw failed: " + ex.Message);
                return false;
            }
        }

        internal void ResetForScene()
        {
            // Tears down the canvas and pools and drops the font and material. It also reopens
            // font scanning at once and lets the ready message log again.
            DestroyCanvas();
            _nativeFont = null;
            ReleaseNativeMaterial();
            _nextFontScanAt = 0f;
            _loggedFontReady = false;
        }

        public void Dispose()
        {
            // Same teardown as ResetForScene, but without resetting the scan throttle or the log
            // flag.
            DestroyCanvas();
            _nativeFont = null;
            ReleaseNativeMaterial();
        }

        private void ResolveTypes()
        {
            // Each type is looked up only while still null, so calls are cheap after success and
            // retry after failure.
            if (_rawImageType == null)
            {
                // Type.GetType with throwOnError false returns null when the assembly is not
                // loaded.
                _rawImageType = Type.GetType("UnityEngine.UI.RawImage, UnityEngine.UI", false);
                if (_rawImageType != null)
                {
                    _rawImageTextureProperty = _rawImageType.GetProperty("texture");
                    _rawImageColorProperty = _rawImageType.GetProperty("color");
                    _rawImageRaycastProperty = _rawImageType.GetProperty("raycastTarget");
                }
            }

            if (_tmpTextType == null)
            {
                _tmpTextType = Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro", false);
                if (_tmpTextType != null)
                {
                    _tmpTextProperty = _tmpTextType.GetProperty("text");
                    _tmpFontProperty = _tmpTextType.GetProperty("font");
                    _tmpFontSharedMaterialProperty = _tmpTextType.GetProperty("fontSharedMaterial");
                    _tmpFontSizeProperty = _tmpTextType.GetProperty("fontSize");
                    _tmpColorProperty = _tmpTextType.GetProperty("color");
                    _tmpAlignmentProperty = _tmpTextType.GetProperty("alignment");
                    _tmpWordWrapProperty = _tmpTextType.GetProperty("enableWordWrapping");
                    _tmpRaycastProperty = _tmpTextType.GetProperty("raycastTarget");
                    _tmpRichTextProperty = _tmpTextType.GetProperty("richText");
                    _tmpAutoSizingProperty = _tmpTextType.GetProperty("enableAutoSizing");
                    // Used only as a fallback material source in CreateCleanFontMaterial.
                    _tmpMaterialForRenderingProperty = _tmpTextType.GetProperty("materialForRendering");
                }
            }

            // Warns once when either type is absent, even if the other was found.
            if ((_rawImageType == null || _tmpTextType == null) && !_loggedMissingUi)
            {
                _loggedMissingUi = true;
                _log?.LogWarning("Unity UI/TextMeshPro types were not found yet. Using IMGUI fallback until they are available");
            }
        }

        private bool EnsureCanvas()
        {
            // Both the GameObject and the Canvas must still be alive. Unity's null comparison also
            // catches destroyed objects.
            if (_canvasObject != null && _canvas != null)
            {
                return true;
            }

            if (_rawImageType == null)
            {
                return false;
            }

            // A canvas destroyed from outside took its slots with it, so the pools start empty.
            DestroyCanvas();

            try
            {
                _canvasObject = new GameObject(
                    "PeakTTS.NativeCanvas",
                    typeof(RectTransform),
                    typeof(Canvas));
                // Hidden from the hierarchy and never saved. DontDestroyOnLoad keeps it across
                // scene loads, so only DestroyCanvas removes it.
                _canvasObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_canvasObject);

                _canvas = _canvasObject.GetComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _canvas.pixelPerfect = false;
                _canvas.overrideSorting = true;
                // Overlay mode with the highest sorting order Unity accepts (a 16-bit signed
                // value) puts this canvas above overlay canvases with lower orders.
                _canvas.sortingOrder = 32767;

                GameObject visuals = new GameObject("Visuals", typeof(RectTransform));
                visuals.hideFlags = HideFlags.HideAndDontSave;
                visuals.transform.SetParent(_canvasObject.transform, false);
                // Both roots fill the canvas, so slot coordinates are measured from the screen's
                // top-left.
                StretchToParent(visuals.GetComponent<RectTransform>());
                _visualRoot = visuals.transform;

                GameObject textRoot = new GameObject("Text", typeof(RectTransform));
                textRoot.hideFlags = HideFlags.HideAndDontSave;
                textRoot.transform.SetParent(_canvasObject.transform, false);
                StretchToParent(textRoot.GetComponent<RectTransform>());
                _textRoot = textRoot.transform;
                // The text root comes after the visuals root in sibling order, so text renders on
                // top.
                _textRoot.SetAsLastSibling();

                return true;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("Could not create native Canvas: " + ex.Message);
                DestroyCanvas();
                return false;
            }
        }

        private VisualSlot GetVisualSlot(int index)
        {
            // Grows the pool until the index exists, naming each object after its index. Normally
            // this adds one slot per call, since draws advance the cursor by one.
            while (_visualSlots.Count <= index)
            {
                GameObject obj = new GameObject(
                    "PeakTTS.Visual." + _visualSlots.Count,
                    typeof(RectTransform));
                obj.hideFlags = HideFlags.HideAndDontSave;
                obj.transform.SetParent(_visualRoot, false);

                // If the component cannot be added, the half-built object is destroyed and null
                // returned. The pool keeps its earlier slots.
                Component raw = obj.AddComponent(_rawImageType);
                if (raw == null)
                {
                    UnityEngine.Object.Destroy(obj);
                    return null;
                }

                // Raycasting is turned off at creation so these images are not hit by UI raycasts.
                SetValue(_rawImageRaycastProperty, raw, false);
                _visualSlots.Add(new VisualSlot
                {
                    Object = obj,
                    RectTransform = obj.GetComponent<RectTransform>(),
                    RawImage = raw
                });
            }

            return _visualSlots[index];
        }

        private TextSlot GetTextSlot(int index)
        {
            while (_textSlots.Count <= index)
            {
                GameObject obj = new GameObject(
                    "PeakTTS.Text." + _textSlots.Count,
                    typeof(RectTransform));
                obj.hideFlags = HideFlags.HideAndDontSave;
                obj.transform.SetParent(_textRoot, false);

                // Same growth rule for text. Raycast, rich text and auto sizing are switched off
                // here and again on every draw.
                Component text = obj.AddComponent(_tmpTextType);
                if (text == null)
                {
                    UnityEngine.Object.Destroy(obj);
                    return null;
                }

                SetValue(_tmpRaycastProperty, text, false);
                SetValue(_tmpRichTextProperty, text, false);
                SetValue(_tmpAutoSizingProperty, text, false);
                _textSlots.Add(new TextSlot
                {
                    Object = obj,
                    RectTransform = obj.GetComponent<RectTransform>(),
                    Text = text
                });
            }

            return _textSlots[index];
        }

        private Material GetMaterialForRendering(Component component)
        {
            // Returns null when no component is given, as in the font scan, or when TMP is not
            // loaded.
            if (component == null || _tmpTextType == null)
            {
                return null;
            }

            try
            {
                return _tmpMaterialForRenderingProperty?.GetValue(component, null) as Material;
            }
            catch
            {
                return null;
            }
        }

        private Material CreateCleanFontMaterial(UnityEngine.Object font, Component sourceText)
        {
            if (font == null)
            {
                return null;
            }

            Material sourceMaterial = null;
            try
            {
                // Reads the font asset's material property through reflection, public or not. Any
                // failure leaves the source null and moves to the fallback.
                sourceMaterial = font.GetType()
                    .GetProperty("material", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(font, null) as Material;
            }
            catch
            {
            }

            if (sourceMaterial == null)
            {
                sourceMaterial = GetMaterialForRendering(sourceText);
            }

            if (sourceMaterial == null)
            {
                return null;
            }

            try
            {
                // Copies the font's material so the edits below never change the shared original
                // used by other text.
                Material material = new Material(sourceMaterial);
                material.name = "PeakTTS Daruma Clean";
                material.hideFlags = HideFlags.HideAndDontSave;

                // Keep the original SDF atlas/shader, but remove the outline,
                // underlay and glow treatment and use a white face color.
                SetMaterialFloat(material, "_FaceDilate", 0f);
                SetMaterialFloat(material, "_OutlineWidth", 0f);
                SetMaterialFloat(material, "_OutlineSoftness", 0f);
                SetMaterialFloat(material, "_UnderlayOffsetX", 0f);
                SetMaterialFloat(material, "_UnderlayOffsetY", 0f);
                SetMaterialFloat(material, "_UnderlayDilate", 0f);
                SetMaterialFloat(material, "_UnderlaySoftness", 0f);
                SetMaterialFloat(material, "_GlowInner", 0f);
                SetMaterialFloat(material, "_GlowOuter", 0f);
                SetMaterialFloat(material, "_GlowPower", 0f);
                if (material.HasProperty("_FaceColor"))
                {
                    material.SetColor("_FaceColor", Color.white);
                }
                if (material.HasProperty("_OutlineColor"))
                {
                    material.SetColor("_OutlineColor", Color.clear);
                }
                if (material.HasProperty("_UnderlayColor"))
                {
                    material.SetColor("_UnderlayColor", Color.clear);
                }

                // Turning off these keywords selects the shader variant without those effects,
                // even where the properties above were absent.
                material.DisableKeyword("OUTLINE_ON");
                material.DisableKeyword("UNDERLAY_ON");
                material.DisableKeyword("UNDERLAY_INNER");
                material.DisableKeyword("GLOW_ON");
                material.DisableKeyword("BEVEL_ON");
                return material;
            }
            catch (Exception ex)
            {
                // Any failure yields null, and the scan tries the next candidate.
                _log?.LogDebug("Could not create clean SDF material: " + ex.Message);
                return null;
            }
        }

        private static void SetMaterialFloat(Material material, string property, float value)
        {
            // Properties the shader lacks are skipped rather than set.
            if (material != null && material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        private void ReleaseNativeMaterial()
        {
            // Only materials cloned here are destroyed; a borrowed one is just dropped.
            if (_ownsNativeMaterial && _nativeMaterial != null)
            {
                UnityEngine.Object.Destroy(_nativeMaterial);
            }

            _nativeMaterial = null;
            _ownsNativeMaterial = false;
        }

        private void DestroyCanvas()
        {
            // The lists are cleared without destroying each slot, because the slots are children
            // of the canvas and go with it.
            _visualSlots.Clear();
            _textSlots.Clear();
            _visualCursor = 0;
            _textCursor = 0;
            _visualRoot = null;
            _textRoot = null;

            if (_canvasObject != null)
            {
                // Unity's Destroy takes effect at the end of the frame. The fields are nulled
                // right away so EnsureCanvas rebuilds on next use.
                UnityEngine.Object.Destroy(_canvasObject);
            }

            _canvasObject = null;
            _canvas = null;
        }

        private static void StretchToParent(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return;
            }

            // Anchors span the whole parent with zero offsets, so the rect matches the parent
            // exactly.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        private static void ConfigureRect(RectTransform rectTransform, Rect rect)
        {
            if (rectTransform == null)
            {
                return;
            }

            // Our coordinates are top-left based like IMGUI, so anchor and pivot
            // sit at the top-left corner.
            rectTransform.anchorMin = new Vector2(0f, 1f);
            rectTransform.anchorMax = new Vector2(0f, 1f);
            rectTransform.pivot = new Vector2(0f, 1f);
            // IMGUI y grows downward while UI y grows upward from a top anchor, so y is negated.
            // For example, Rect(10, 20, 100, 30) gives anchoredPosition (10, -20) and size (100,
            // 30); sizes under 1 become 1.
            rectTransform.anchoredPosition = new Vector2(rect.x, -rect.y);
            rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, rect.width), Mathf.Max(1f, rect.height));
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        private static object GetValue(PropertyInfo property, object instance)
        {
            if (property == null || instance == null)
            {
                return null;
            }

            try
            {
                return property.GetValue(instance, null);
            }
            catch
            {
                return null;
            }
        }

        private static void SetValue(PropertyInfo property, object instance, object value)
        {
            // Missing, read-only or failing properties are silently skipped, so the slot keeps
            // whatever value it had before.
            if (property == null || instance == null || !property.CanWrite)
            {
                return;
            }

            try
            {
                property.SetValue(instance, value, null);
            }
            catch
            {
            }
        }

        private static void SetEnumValue(PropertyInfo property, object instance, string name)
        {
            if (property == null || instance == null || !property.CanWrite || !property.PropertyType.IsEnum)
            {
                return;
            }

            try
            {
                // Parses case-insensitively. An unknown name throws inside the try and leaves the
                // alignment unchanged.
                object enumValue = Enum.Parse(property.PropertyType, name, true);
                property.SetValue(instance, enumValue, null);
            }
            catch
            {
            }
        }

        private static string ToTmpAlignment(TextAnchor anchor)
        {
            // Maps IMGUI anchors to TMP alignment names, using the Midline names for the vertical
            // middle. Any other value falls back to MidlineLeft.
            switch (anchor)
            {
                case TextAnchor.UpperLeft: return "TopLeft";
                case TextAnchor.UpperCenter: return "Top";
                case TextAnchor.UpperRight: return "TopRight";
                case TextAnchor.MiddleLeft: return "MidlineLeft";
                case TextAnchor.MiddleCenter: return "Midline";
                case TextAnchor.MiddleRight: return "MidlineRight";
                case TextAnchor.LowerLeft: return "BottomLeft";
                case TextAnchor.LowerCenter: return "Bottom";
                case TextAnchor.LowerRight: return "BottomRight";
                default: return "MidlineLeft";
            }
        }

        /// <summary>
        /// One pooled image: its GameObject, layout transform and RawImage, held as a plain
        /// Component.
        /// </summary>
        private sealed class VisualSlot
        {
            public GameObject Object;
            public RectTransform RectTransform;
            public Component RawImage;
        }

        /// <summary>
        /// One pooled text object, with the TMP component held as a plain Component.
        /// </summary>
        private sealed class TextSlot
        {
            public GameObject Object;
            public RectTransform RectTransform;
            public Component Text;
        }
    }
}
