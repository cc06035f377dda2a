/*
 * Mirrors IMGUI-style draw calls onto pooled uGUI objects on a hidden screen-space overlay canvas,
 * so rectangles, textures and text can be drawn with the game's own UI components. RawImage and
 * TextMeshProUGUI are reached only through reflection, and every draw path reports false when they
 * or the canvas are unavailable. Callers wrap each OnGUI pass in BeginGuiFrame and EndGuiFrame.
 * During the Repaint event, each DrawRect, DrawTexture or DrawText takes the next slot from its
 * pool by cursor, configures it and activates it, and EndGuiFrame then hides slots left over from
 * a busier frame. Text also needs a font found at runtime: TryDiscoverNativeFont scans live text
 * components on a throttle and builds a stripped copy of the font's SDF material, which this class
 * owns until ResetForScene or Dispose tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeakTTS
{
    /// <summary>
    /// Owns the canvas GameObject, every pooled slot object under it and any cloned font material,
    /// so callers must call Dispose to release them.
    /// </summary>
    internal sealed class PeakNativeUiRenderer : IDisposable
    {
        private readonly ManualLogSource _log;

        /// <summary>
        /// Filled by ResolveTypes. A null PropertyInfo makes GetValue and SetValue do nothing, so a
        /// missing member only drops that one setting instead of failing the draw.
        /// </summary>
        private Type _rawImageType;
        private Type _tmpTextType;
        private PropertyInfo _rawImageTextureProperty;
        private PropertyInfo _rawImageColorProperty;
        private PropertyInfo _rawImageRaycastProperty;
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
        /// Text rendering needs both the font and the material. _ownsNativeMaterial marks the
        /// material as a clone that ReleaseNativeMaterial must destroy.
        /// </summary>
        private UnityEngine.Object _nativeFont;
        private Material _nativeMaterial;
        private bool _ownsNativeMaterial;
        private PropertyInfo _tmpMaterialForRenderingProperty;

        private GameObject _canvasObject;
        private Canvas _canvas;
        private Transform _visualRoot;
        private Transform _textRoot;
        /// <summary>
        /// The pools grow on demand and are only emptied by DestroyCanvas. The cursors count slots
        /// used in the current Repaint pass and double as the index of the next slot to hand out.
        /// </summary>
        private readonly System.Collections.Generic.List<VisualSlot> _visualSlots = new System.Collections.Generic.List<VisualSlot>();
        private readonly System.Collections.Generic.List<TextSlot> _textSlots = new System.Collections.Generic.List<TextSlot>();
        private int _visualCursor;
        private int _textCursor;
        /// <summary>
        /// Unscaled time before which TryDiscoverNativeFont will not scan again. Zero lets the
        /// first scan run at once.
        /// </summary>
        private float _nextFontScanAt;
        /// <summary>
        /// Log-once flags: the font message is re-armed by ResetForScene, while the missing-UI
        /// warning is never re-armed.
        /// </summary>
        private bool _loggedFontReady;
        private bool _loggedMissingUi;

        /// <summary>
        /// Each read retries type lookup and may create or rebuild the canvas as a side effect, so
        /// checking this property is enough to bring the visual path up.
        /// </summary>
        internal bool CanRenderVisuals
        {
            get
            {
                ResolveTypes();
                return _rawImageType != null && EnsureCanvas();
            }
        }

        /// <summary>
        /// CanRenderVisuals is checked first, so the canvas exists before the text-specific
        /// requirements are looked at.
        /// </summary>
        internal bool CanRenderNativeText
        {
            get
            {
                return CanRenderVisuals
                    && _tmpTextType != null
                    && _nativeFont != null
                    && _nativeMaterial != null;
            }
        }

        internal PeakNativeUiRenderer(ManualLogSource log)
        {
            _log = log;
            ResolveTypes();
        }

        /// <summary>
        /// Does nothing once text can render or when allowScan is false. Scans run at most every
        /// two seconds: a call at t=10.0 sets the gate to 12.0, calls at 11.5 return early, and a
        /// call at 12.0 scans again. The gate is set before scanning, so a failing scan also waits.
        /// </summary>
        internal void TryDiscoverNativeFont(bool allowScan)
        {
            if (CanRenderNativeText)
            {
                return;
            }

            if (!allowScan || Time.unscaledTime < _nextFontScanAt)
            {
                return;
            }

            _nextFontScanAt = Time.unscaledTime + 2f;
            ResolveTypes();
            if (_tmpTextType == null)
            {
                return;
            }

            try
            {
                // The results are unordered, so when several components use a matching font, the
                // first one that yields a usable material wins.
                var textObjects = UnityEngine.Object.FindObjectsByType(
                    _tmpTextType,
                    FindObjectsSortMode.None);
                if (textObjects == null)
                {
                    return;
                }

                foreach (var textObject in textObjects)
                {
                    var component = textObject as Component;
                    if (component == null)
                    {
                        continue;
                    }

                    var font = GetValue(_tmpFontProperty, component) as UnityEngine.Object;
                    // A missing font or name becomes an empty string, which matches neither
                    // spelling and is skipped.
                    var fontName = font != null ? font.name ?? string.Empty : string.Empty;
                    // Case-insensitive substring match on either spelling of the Daruma Drop One
                    // font name, so asset names with prefixes or suffixes still match.
                    if (fontName.IndexOf("DarumaDropOne", StringComparison.OrdinalIgnoreCase) < 0
                        && fontName.IndexOf("Daruma Drop One", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    var cleanMaterial = CreateCleanFontMaterial(font, component);
                    if (cleanMaterial == null)
                    {
                        continue;
                    }

                    // The previous material is released only after a new clean material exists,
                    // and the loop stops at the first success.
                    ReleaseNativeMaterial();
                    _nativeFont = font;
                    _nativeMaterial = cleanMaterial;
                    _ownsNativeMaterial = true;
                    break;
                }

                // Logged once until ResetForScene clears the flag, so each new scene reports its
                // font again.
                if (CanRenderNativeText && !_loggedFontReady)
                {
                    _loggedFontReady = true;
                    _log?.LogInfo("Found PEAK native font '" + _nativeFont.name + "' and created a clean SDF material");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level. The throttle already moved forward, so
                // the next attempt comes after the two-second wait.
                _log?.LogDebug("PEAK native Daruma font is not available yet: " + ex.Message);
            }
        }

        /// <summary>
        /// Only Repaint resets the cursors. Draw calls on Layout and input events return without
        /// taking slots, so the cursors count exactly the objects shown this frame.
        /// </summary>
        internal void BeginGuiFrame()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            _visualCursor = 0;
            _textCursor = 0;
        }

        /// <summary>
        /// Hides slots the current frame did not use. Example: last frame drew five rects and this
        /// one three, so the cursor is 3 and slots 3 and 4 are deactivated but kept for reuse.
        /// </summary>
        internal void EndGuiFrame()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            for (var i = _visualCursor; i < _visualSlots.Count; i++)
            {
                var slot = _visualSlots[i];
                if (slot?.Object != null && slot.Object.activeSelf)
                {
                    slot.Object.SetActive(false);
                }
            }

            for (var i = _textCursor; i < _textSlots.Count; i++)
            {
                var slot = _textSlots[i];
                if (slot?.Object != null && slot.Object.activeSelf)
                {
                    slot.Object.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Draws a solid rectangle by tinting Unity's built-in white texture with the given color.
        /// </summary>
        internal bool DrawRect(Rect rect, Color color)
        {
            return DrawTexture(rect, Texture2D.whiteTexture, color);
        }

        /// <summary>
        /// False means this path cannot show anything. On non-Repaint events it returns true
        /// without touching the pool, telling the caller the path is available but there is nothing
        /// to draw yet.
        /// </summary>
        internal bool DrawTexture(Rect rect, Texture texture, Color color)
        {
            if (!CanRenderVisuals)
            {
                return false;
            }

            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return true;
            }

            try
            {
                // The cursor advances even when no slot comes back, so a failed slot leaves a gap
                // rather than shifting later draws onto the wrong object.
                var slot = GetVisualSlot(_visualCursor++);
                if (slot == null)
                {
                    return false;
                }

                ConfigureRect(slot.RectTransform, rect);
                SetValue(_rawImageTextureProperty, slot.RawImage, texture);
                SetValue(_rawImageColorProperty, slot.RawImage, color);
                // Raycasting is turned off on every draw so overlay elements never intercept
                // pointer input meant for the game.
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

        /// <summary>
        /// Works like DrawTexture but also needs the discovered font and material. The font size is
        /// clamped to at least 1, and the alignment is set by enum name.
        /// </summary>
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
                var slot = GetTextSlot(_textCursor++);
                if (slot == null)
                {
                    return false;
                }

                ConfigureRect(slot.RectTransform, rect);
                SetValue(_tmpTextProperty, slot.Text, text ?? string.Empty);
                SetValue(_tmpFontProperty, slot.Text, _nativeFont);
                // Set after the font, so the clean material is the last material applied to the
                // component.
                if (_tmpFontSharedMaterialProperty != null && _tmpFontSharedMaterialProperty.CanWrite)
                {
                    SetValue(_tmpFontSharedMaterialProperty, slot.Text, _nativeMaterial);
                }
                SetValue(_tmpFontSizeProperty, slot.Text, Mathf.Max(1f, fontSize));
                SetValue(_tmpColorProperty, slot.Text, color);
                SetEnumValue(_tmpAlignmentProperty, slot.Text, ToTmpAlignment(alignment));
                SetValue(_tmpWordWrapProperty, slot.Text, wordWrap);
                SetValue(_tmpRaycastProperty, slot.Text, false);
                // Rich text is off so any tag-like characters in the text appear literally, and
                // auto-sizing is off so fontSize is used exactly.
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

        /// <summary>
        /// Besides the full teardown, this zeroes the scan gate and the log flag, so the next
        /// scene's font can be found and reported right away.
        /// </summary>
        internal void ResetForScene()
        {
            DestroyCanvas();
            _nativeFont = null;
            ReleaseNativeMaterial();
            _nativeFont = null;
            _nextFontScanAt = 0f;
            _loggedFontReady = false;
        }

        /// <summary>
        /// Same teardown as ResetForScene, without re-arming the font scan.
        /// </summary>
        public void Dispose()
        {
            DestroyCanvas();
            _nativeFont = null;
            ReleaseNativeMaterial();
            _nativeFont = null;
        }

        /// <summary>
        /// Uses assembly-qualified names, and GetType with throwOnError false returns null instead
        /// of throwing. Each type is retried on every call until found, and its members are looked
        /// up once at that moment.
        /// </summary>
        private void ResolveTypes()
        {
            if (_rawImageType == null)
            {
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
                    _tmpMaterialForRenderingProperty = _tmpTextType.GetProperty("materialForRendering");
                }
            }

            // The warning fires at most once per instance, even if the types turn up later.
            if ((_rawImageType == null || _tmpTextType == null) && !_loggedMissingUi)
            {
                _loggedMissingUi = true;
                _log?.LogWarning("Unity UI/TextMeshPro types were not found yet. Using IMGUI fallback until they are available");
            }
        }

        /// <summary>
        /// Uses Unity's overloaded null check, so a canvas destroyed elsewhere compares as null and
        /// triggers a rebuild.
        /// </summary>
        private bool EnsureCanvas()
        {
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
                _canvasObject = new GameObject("PeakTTS.NativeCanvas", typeof(RectTransform), typeof(Canvas));
                // HideAndDontSave keeps the objects out of the hierarchy and out of saved scenes,
                // and DontDestroyOnLoad keeps the canvas alive across scene loads.
                _canvasObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_canvasObject);
                _canvas = _canvasObject.GetComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _canvas.pixelPerfect = false;
                _canvas.overrideSorting = true;
                // short.MaxValue (32767) is the highest canvas sorting order, so this overlay
                // draws above the game's canvases.
                _canvas.sortingOrder = short.MaxValue;

                var visuals = new GameObject("Visuals", typeof(RectTransform));
                visuals.hideFlags = HideFlags.HideAndDontSave;
                visuals.transform.SetParent(_canvasObject.transform, false);
                StretchToParent(visuals.GetComponent<RectTransform>());
                _visualRoot = visuals.transform;

                var text = new GameObject("Text", typeof(RectTransform));
                text.hideFlags = HideFlags.HideAndDontSave;
                text.transform.SetParent(_canvasObject.transform, false);
                StretchToParent(text.GetComponent<RectTransform>());
                _textRoot = text.transform;
                // uGUI draws later siblings on top, so all text renders above all visuals
                // regardless of call order.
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

        /// <summary>
        /// Creates slots lazily up to the requested index. With two slots and index 4, it builds
        /// slots 2, 3 and 4, named by their position. If the component cannot be added, the object
        /// is destroyed, null is returned and the pool stays unchanged, so a later call retries.
        /// </summary>
        private VisualSlot GetVisualSlot(int index)
        {
            while (_visualSlots.Count <= index)
            {
                var go = new GameObject("PeakTTS.Visual." + _visualSlots.Count.ToString(), typeof(RectTransform));
                go.hideFlags = HideFlags.HideAndDontSave;
                go.transform.SetParent(_visualRoot, false);
                var image = go.AddComponent(_rawImageType);
                if (image == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return null;
                }

                SetValue(_rawImageRaycastProperty, image, false);
                _visualSlots.Add(new VisualSlot
                {
                    Object = go,
                    RectTransform = go.GetComponent<RectTransform>(),
                    RawImage = image
                });
            }

            return _visualSlots[index];
        }

        /// <summary>
        /// Mirrors GetVisualSlot for text. Raycast, rich text and auto-sizing are switched off once
        /// at creation and again on every DrawText.
        /// </summary>
        private TextSlot GetTextSlot(int index)
        {
            while (_textSlots.Count <= index)
            {
                var go = new GameObject("PeakTTS.Text." + _textSlots.Count.ToString(), typeof(RectTransform));
                go.hideFlags = HideFlags.HideAndDontSave;
                go.transform.SetParent(_textRoot, false);
                var text = go.AddComponent(_tmpTextType);
                if (text == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return null;
                }

                SetValue(_tmpRaycastProperty, text, false);
                SetValue(_tmpRichTextProperty, text, false);
                SetValue(_tmpAutoSizingProperty, text, false);
                _textSlots.Add(new TextSlot
                {
                    Object = go,
                    RectTransform = go.GetComponent<RectTransform>(),
                    Text = text
                });
            }

            return _textSlots[index];
        }

        /// <summary>
        /// Returns null on any reflection failure, so CreateCleanFontMaterial simply finds no
        /// source material.
        /// </summary>
        private Material GetMaterialForRendering(Component component)
        {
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

        /// <summary>
        /// Prefers the font asset's material property, looked up with public and non-public
        /// binding. If that fails, it falls back to the source component's rendering material. The
        /// copy made with new Material leaves the game's shared material untouched.
        /// </summary>
        private Material CreateCleanFontMaterial(UnityEngine.Object font, Component sourceText)
        {
            if (font == null)
            {
                return null;
            }

            Material source = null;
            try
            {
                source = font.GetType()
                    .GetProperty("material", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.GetValue(font, null) as Material;
            }
            catch
            {
            }

            if (source == null)
            {
                source = GetMaterialForRendering(sourceText);
            }

            if (source == null)
            {
                return null;
            }

            try
            {
                var material = new Material(source);
                material.name = "PeakTTS Daruma Clean";
                material.hideFlags = HideFlags.HideAndDontSave;

                // Zeroes dilation, outline, underlay and glow so the glyphs render as a plain face
                // without the game's styling.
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

                // A white face color means the vertex color from DrawText alone decides the tint.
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

                // Disabling the keywords turns off those shader features, including ones whose
                // properties did not exist to be zeroed.
                material.DisableKeyword("OUTLINE_ON");
                material.DisableKeyword("UNDERLAY_ON");
                material.DisableKeyword("UNDERLAY_INNER");
                material.DisableKeyword("GLOW_ON");
                material.DisableKeyword("BEVEL_ON");
                return material;
            }
            catch (Exception ex)
            {
                _log?.LogDebug("Could not create clean Daruma SDF material: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Properties the shader lacks are skipped silently, so the same stripping list works
        /// across SDF shader variants.
        /// </summary>
        private static void SetMaterialFloat(Material material, string property, float value)
        {
            if (material != null && material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        /// <summary>
        /// Destroys the material only when it is a clone owned here, but always clears both fields
        /// so nothing stale remains.
        /// </summary>
        private void ReleaseNativeMaterial()
        {
            if (_ownsNativeMaterial && _nativeMaterial != null)
            {
                UnityEngine.Object.Destroy(_nativeMaterial);
            }

            _nativeMaterial = null;
            _ownsNativeMaterial = false;
        }

        /// <summary>
        /// The slot objects are children of the canvas, so destroying the canvas removes them and
        /// the lists only need clearing. Object.Destroy takes effect at the end of the frame.
        /// </summary>
        private void DestroyCanvas()
        {
            _visualSlots.Clear();
            _textSlots.Clear();
            _visualCursor = 0;
            _textCursor = 0;
            _visualRoot = null;
            _textRoot = null;

            if (_canvasObject != null)
            {
                UnityEngine.Object.Destroy(_canvasObject);
            }

            _canvasObject = null;
            _canvas = null;
        }

        /// <summary>
        /// Makes the child fill its parent exactly, so both roots share the canvas's full-screen
        /// coordinate space.
        /// </summary>
        private static void StretchToParent(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return;
            }

            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Converts an IMGUI rect (top-left origin, y down) into a top-left anchored position with
        /// y negated. Example: (10, 20, 100, 30) gives anchoredPosition (10, -20) and size (100,
        /// 30), and a width of 0 becomes 1.
        /// </summary>
        private static void ConfigureRect(RectTransform rectTransform, Rect rect)
        {
            if (rectTransform == null)
            {
                return;
            }

            rectTransform.anchorMin = new Vector2(0f, 1f);
            rectTransform.anchorMax = new Vector2(0f, 1f);
            rectTransform.pivot = new Vector2(0f, 1f);
            rectTransform.anchoredPosition = new Vector2(rect.x, -rect.y);
            rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, rect.width), Mathf.Max(1f, rect.height));
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Any reflection exception becomes null, so callers treat a bad read the same as a missing
        /// property.
        /// </summary>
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

        /// <summary>
        /// Read-only or missing properties are skipped, and a failed set leaves the previous value
        /// in place without reporting it.
        /// </summary>
        private static void SetValue(PropertyInfo property, object instance, object value)
        {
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

        /// <summary>
        /// Parses the enum by name, case-insensitively, so the code does not rely on the enum's
        /// numeric values. An unknown name leaves the property unchanged.
        /// </summary>
        private static void SetEnumValue(PropertyInfo property, object instance, string name)
        {
            if (property == null || instance == null || !property.CanWrite || !property.PropertyType.IsEnum)
            {
                return;
            }

            try
            {
                var value = Enum.Parse(property.PropertyType, name, true);
                property.SetValue(instance, value, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the alignment option names of TextMeshPro, where vertical centering uses the
        /// Midline forms. Any unlisted anchor falls back to MidlineLeft.
        /// </summary>
        private static string ToTmpAlignment(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.UpperLeft:
                    return "TopLeft";
                case TextAnchor.UpperCenter:
                    return "Top";
                case TextAnchor.UpperRight:
                    return "TopRight";
                case TextAnchor.MiddleLeft:
                    return "MidlineLeft";
                case TextAnchor.MiddleCenter:
                    return "Midline";
                case TextAnchor.MiddleRight:
                    return "MidlineRight";
                case TextAnchor.LowerLeft:
                    return "BottomLeft";
                case TextAnchor.LowerCenter:
                    return "Bottom";
                case TextAnchor.LowerRight:
                    return "BottomRight";
                default:
                    return "MidlineLeft";
            }
        }

        /// <summary>
        /// The component is stored as Component because its concrete type is only known through
        /// reflection.
        /// </summary>
        private sealed class VisualSlot
        {
            public GameObject Object;
            public RectTransform RectTransform;
            public Component RawImage;
        }

        private sealed class TextSlot
        {
            public GameObject Object;
            public RectTransform RectTransform;
            public Component Text;
        }
    }
}
