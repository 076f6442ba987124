/*
 * Keeps a breadcrumb minimap of the active camera's position and draws it in the top-right corner
 * of the screen. Each Update finds a camera and projects its position onto a 2D plane. It adds a
 * trail point once the camera has moved far enough. At most ten times a second it repaints a
 * 128x128 texture shown by a RawImage on an overlay canvas. OnGUI draws the same picture with
 * IMGUI only while the uGUI path is not working, and stops for good after its first exception.
 * Hotkeys, scene changes and large jumps clear the shared trail or change the zoom that both
 * drawing paths read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace InfernoMap
{
    /// <summary>
    /// The map. Tries a real uGUI overlay (RawImage on a screen canvas).
    /// If that fails it falls back to IMGUI in OnGUI.
    /// Everything is guarded, because on a heavily stripped build OnGUI can die too.
    /// </summary>
    public class MapOverlay : MonoBehaviour
    {
        /// <summary>
        /// Last projected 2D position. The trail is drawn relative to it, and the jump check
        /// compares against it before it is overwritten.
        /// </summary>
        private Vector2 _playerPos;
        private Vector3 _worldPos;
        /// <summary>
        /// Camera yaw in degrees taken from eulerAngles.y, used only for the heading marker.
        /// </summary>
        private float _headingDeg;
        /// <summary>
        /// False until a camera is found, and reset whenever none is. It gates the trail and marker
        /// drawing and the jump check.
        /// </summary>
        private bool _hasPlayer;
        private bool _visible;
        /// <summary>
        /// Set on the first Update so config values are read only once, and later hotkey zoom
        /// changes are not overwritten.
        /// </summary>
        private bool _initialised;
        private bool _inputErrorLogged;
        /// <summary>
        /// Zoom in screen pixels per world unit. The hotkeys keep it between 0.5 and 60, but the
        /// initial config value is not clamped.
        /// </summary>
        private float _pixelsPerUnit;
        private float _nextLogTime;
        private int _updateCalls;
        private int _guiCalls;

        /// <summary>
        /// _uguiTried makes BuildUgui run once unless the canvas vanishes. _uguiOk selects the uGUI
        /// path and suppresses IMGUI. _imguiBroken turns OnGUI off for good after it throws.
        /// </summary>
        private bool _uguiTried;
        private bool _uguiOk;
        private bool _imguiBroken;

        /// <summary>
        /// Texture side in texels. The image is stretched to PanelSize screen pixels, so with the
        /// default 260 each texel covers about two pixels.
        /// </summary>
        private const int Res = 128;
        private GameObject _canvasGo;
        private Texture2D _tex;
        /// <summary>
        /// CPU-side pixel buffer indexed y * Res + x. Row 0 is the bottom row, as Texture2D
        /// expects, so a positive map y draws upward.
        /// </summary>
        private Color32[] _px;
        /// <summary>
        /// Unscaled time of the next allowed redraw. It is reset to 0 on build so the first redraw
        /// happens at once.
        /// </summary>
        private float _nextDraw;

        /// <summary>
        /// Breadcrumbs in projected world coordinates, oldest first. Index order drives the fade
        /// from dim to bright.
        /// </summary>
        private readonly List<Vector2> _trail = new List<Vector2>();
        private string _lastScene = "";
        private string _camName = "none";

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap the native object of an injected
        /// MonoBehaviour.
        /// </summary>
        public MapOverlay(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Prefers Camera.main. Otherwise it picks the enabled, screen-rendering camera with the
        /// highest depth. Returns null if none qualify, which Update treats as no player.
        /// </summary>
        private static Camera FindCamera()
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                return cam;
            }

            Camera[] all = Camera.allCameras;
            Camera best = null;
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    Camera c = all[i];
                    if (c == null || !c.enabled || c.targetTexture != null)
                    {
                        continue;
                    }

                    // The comparison is strict, so with equal depth the first camera in the array
                    // wins.
                    if (best == null || c.depth > best.depth)
                    {
                        best = c;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Reduces a world position to map coordinates: X/Z for a Y-up top-down view, or X/Y when
        /// configured.
        /// </summary>
        private Vector2 Project(Vector3 p)
        {
            if (Plugin.UseXZPlane.Value)
            {
                return new Vector2(p.x, p.z);
            }

            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// Returns with no change when no keyboard exists. The first exception is logged through
        /// _inputErrorLogged, and any later ones are swallowed silently.
        /// </summary>
        private void HandleHotkeys()
        {
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb == null)
                {
                    return;
                }

                if (kb.f6Key.wasPressedThisFrame)
                {
                    _visible = !_visible;
                }

                if (kb.f7Key.wasPressedThisFrame)
                {
                    _trail.Clear();
                }

                if (kb.equalsKey.wasPressedThisFrame || kb.numpadPlusKey.wasPressedThisFrame)
                {
                    // Each press multiplies zoom by 1.25 up to 60. From the default 6, one press
                    // gives 7.5.
                    _pixelsPerUnit = Mathf.Min(_pixelsPerUnit * 1.25f, 60f);
                }

                if (kb.minusKey.wasPressedThisFrame || kb.numpadMinusKey.wasPressedThisFrame)
                {
                    // Divides by 1.25 with a floor of 0.5, so zooming in and back out returns to
                    // the same value unless a limit was hit.
                    _pixelsPerUnit = Mathf.Max(_pixelsPerUnit / 1.25f, 0.5f);
                }
            }
            catch (Exception ex)
            {
                if (!_inputErrorLogged)
                {
                    _inputErrorLogged = true;
                    Plugin.Logger.LogWarning("Hotkeys unavailable: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a screen-space overlay canvas with one RawImage, PanelSize square and anchored 16
        /// pixels in from the top-right corner. The attempt is marked first so a failure is not
        /// retried every frame. On an exception _uguiOk stays false and OnGUI takes over.
        /// </summary>
        private void BuildUgui()
        {
            _uguiTried = true;
            try
            {
                _canvasGo = new GameObject("InfernoMapCanvas");
                // Kept across scene loads. If the canvas is still destroyed, Update sees _canvasGo
                // as null and rebuilds it.
                DontDestroyOnLoad(_canvasGo);

                Canvas canvas = _canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Draws above any overlay canvas with a lower sorting order.
                canvas.sortingOrder = 32000;

                GameObject imgGo = new GameObject("InfernoMapImage");
                imgGo.transform.SetParent(_canvasGo.transform, false);

                RawImage img = imgGo.AddComponent<RawImage>();
                // Not a raycast target, so the map never takes clicks meant for the UI underneath.
                img.raycastTarget = false;

                _tex = new Texture2D(Res, Res, TextureFormat.RGBA32, false);
                // Point filtering keeps the upscaled texels as sharp squares.
                _tex.filterMode = FilterMode.Point;
                _tex.wrapMode = TextureWrapMode.Clamp;
                _px = new Color32[Res * Res];
                img.texture = _tex;

                float panel = Plugin.PanelSize.Value;
                RectTransform rt = img.rectTransform;
                rt.anchorMin = new Vector2(1f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = new Vector2(-16f, -16f);
                rt.sizeDelta = new Vector2(panel, panel);

                _canvasGo.SetActive(_visible);
                _uguiOk = true;
                _nextDraw = 0f;
                Plugin.Logger.LogInfo("uGUI overlay created.");
            }
            catch (Exception ex)
            {
                _uguiOk = false;
                Plugin.Logger.LogWarning("uGUI overlay failed, falling back to IMGUI: " + ex);
            }
        }

        /// <summary>
        /// Writes outside the texture are dropped, so Block and the trail can draw shapes that hang
        /// off the edge without checks.
        /// </summary>
        private void SetPx(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= Res || y >= Res)
            {
                return;
            }

            _px[y * Res + x] = c;
        }

        /// <summary>
        /// Fills an s-by-s square whose lower-left texel is (x, y).
        /// </summary>
        private void Block(int x, int y, int s, Color32 c)
        {
            for (int j = 0; j < s; j++)
            {
                for (int i = 0; i < s; i++)
                {
                    SetPx(x + i, y + j, c);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole picture in order: a translucent fill, then a one-texel border that
        /// turns orange-red while no camera is found. It then draws the trail, the player square
        /// and the heading dots, and uploads _px.
        /// </summary>
        private void RedrawTexture()
        {
            Color32 clear = new Color32(0, 0, 0, 140);
            for (int i = 0; i < _px.Length; i++)
            {
                _px[i] = clear;
            }

            Color32 border = _hasPlayer
                ? new Color32(255, 255, 255, 170)
                : new Color32(255, 90, 60, 230);

            for (int i = 0; i < Res; i++)
            {
                SetPx(i, 0, border);
                SetPx(i, Res - 1, border);
                SetPx(0, i, border);
                SetPx(Res - 1, i, border);
            }

            if (_hasPlayer)
            {
                // Converts screen-pixel zoom to texel zoom so both paths show the same area. With
                // zoom 6, Res 128 and panel 260, this gives about 2.95 texels per world unit.
                float ppu = _pixelsPerUnit * Res / Plugin.PanelSize.Value;
                // Crumbs more than 61 texels from the centre on either axis are skipped so they
                // stay inside the border.
                float halfTexels = Res * 0.5f - 3f;
                int c = Res / 2;

                int n = _trail.Count;
                for (int k = 0; k < n; k++)
                {
                    Vector2 r = (_trail[k] - _playerPos) * ppu;
                    if (Mathf.Abs(r.x) > halfTexels || Mathf.Abs(r.y) > halfTexels)
                    {
                        continue;
                    }

                    // Fade runs from 0 for the oldest crumb to 1 for the newest. A single crumb
                    // counts as newest.
                    float t = n > 1 ? (float)k / (n - 1) : 1f;
                    // Alpha runs from 64 to 217. With 5 crumbs, the middle one has t = 0.5 and
                    // gets 140 after truncation.
                    byte a = (byte)Mathf.Clamp(64f + 153f * t, 0f, 255f);
                    Block(c + (int)r.x - 1, c + (int)r.y - 1, 2, new Color32(76, 204, 255, a));
                }

                // A 5x5 red square centred on texel 64.
                Block(c - 2, c - 2, 5, new Color32(255, 64, 51, 255));

                float rad = _headingDeg * Mathf.Deg2Rad;
                // Sine for x and cosine for y make heading 0 point up and 90 point right. This
                // matches yaw about Y with the X/Z projection.
                Vector2 fwd = new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
                for (int k = 1; k <= 3; k++)
                {
                    // Dots at 7, 10 and 13 texels from the centre.
                    float d = 4f + k * 3f;
                    Block(c + (int)(fwd.x * d) - 1, c + (int)(fwd.y * d) - 1, 2,
                        new Color32(255, 255, 255, 255));
                }
            }

            // The Il2Cpp method takes an Il2Cpp array, so the managed buffer is wrapped before
            // upload.
            _tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(_px));
            // Uploads without mipmap generation; the texture was created without mipmaps.
            _tex.Apply(false);
        }

        /// <summary>
        /// Runs each frame in a fixed order: the one-time config read, hotkeys, and the uGUI build
        /// or rebuild. It then checks the scene, samples the camera and updates the trail, and ends
        /// with the throttled redraw and the status log. Sampling continues while the map is
        /// hidden, so the trail keeps growing.
        /// </summary>
        public void Update()
        {
            _updateCalls++;

            if (!_initialised)
            {
                _visible = Plugin.StartVisible.Value;
                _pixelsPerUnit = Plugin.PixelsPerUnit.Value;
                _initialised = true;
            }

            HandleHotkeys();

            // Builds the first time, and again if a built canvas was later destroyed. After a
            // failed build it is not retried.
            if (!_uguiTried || (_uguiOk && _canvasGo == null))
            {
                BuildUgui();
            }

            // The scene is tracked either way, since the status line reports it.
            string scene = SceneManager.GetActiveScene().name;
            if (scene != _lastScene)
            {
                _lastScene = scene;
                if (Plugin.ClearOnSceneChange.Value)
                {
                    _trail.Clear();
                }
            }

            Camera cam = FindCamera();
            if (cam == null)
            {
                _hasPlayer = false;
                _camName = "none";
            }
            else
            {
                Transform t = cam.transform;
                _worldPos = t.position;
                _headingDeg = t.eulerAngles.y;
                _camName = cam.name;

                Vector2 p = Project(_worldPos);

                float jump = Plugin.ClearOnJumpDistance.Value;
                // The previous frame's position is still in _playerPos here. The first sample
                // after losing the camera never counts as a jump, because _hasPlayer is false
                // then.
                if (jump > 0f && _hasPlayer && Vector2.Distance(_playerPos, p) > jump)
                {
                    _trail.Clear();
                }

                _playerPos = p;
                _hasPlayer = true;

                // A crumb is added only once the camera is at least BreadcrumbSpacing from the
                // last one. The oldest excess crumbs are then cut from the front, so at most
                // MaxBreadcrumbs remain.
                if (_trail.Count == 0 ||
                    Vector2.Distance(_trail[_trail.Count - 1], p) >= Plugin.BreadcrumbSpacing.Value)
                {
                    _trail.Add(p);
                    int max = Plugin.MaxBreadcrumbs.Value;
                    if (_trail.Count > max)
                    {
                        _trail.RemoveRange(0, _trail.Count - max);
                    }
                }
            }

            if (_uguiOk && _canvasGo != null)
            {
                try
                {
                    if (_canvasGo.activeSelf != _visible)
                    {
                        _canvasGo.SetActive(_visible);
                    }

                    if (_visible && Time.unscaledTime >= _nextDraw)
                    {
                        // Throttles redraws to every 0.1 seconds of unscaled time, so the map
                        // still updates while game time is paused.
                        _nextDraw = Time.unscaledTime + 0.1f;
                        RedrawTexture();
                    }
                }
                catch (Exception ex)
                {
                    // Nothing sets _uguiOk back to true, so after this the IMGUI path is used for
                    // the rest of the session.
                    _uguiOk = false;
                    Plugin.Logger.LogError("uGUI redraw failed, falling back to IMGUI: " + ex);
                }
            }

            if (Plugin.DebugLog.Value && Time.unscaledTime >= _nextLogTime)
            {
                _nextLogTime = Time.unscaledTime + 5f;
                // 'none' means both drawing paths have failed.
                string ui = _uguiOk ? "uGUI" : (_imguiBroken ? "none" : "IMGUI");
                Plugin.Logger.LogInfo(
                    $"[status] scene='{_lastScene}' camera='{_camName}' " +
                    $"pos=({_worldPos.x:F1},{_worldPos.y:F1},{_worldPos.z:F1}) trail={_trail.Count} " +
                    $"visible={_visible} ui={ui} updates={_updateCalls} onGUI={_guiCalls}");
            }
        }

        /// <summary>
        /// Draws only when uGUI is not working, IMGUI has not failed and the map is visible.
        /// _guiCalls counts just those calls for the status line.
        /// </summary>
        public void OnGUI()
        {
            if (_uguiOk || _imguiBroken || !_visible)
            {
                return;
            }

            _guiCalls++;
            try
            {
                DrawImgui();
            }
            catch (Exception ex)
            {
                _imguiBroken = true;
                Plugin.Logger.LogError("IMGUI drawing failed (this shows which Unity call is stripped): " + ex);
            }
        }

        /// <summary>
        /// Draws in screen pixels with tinted copies of the white texture, only during Repaint
        /// events. The layout mirrors RedrawTexture in a box 16 pixels from the top-right corner.
        /// </summary>
        private void DrawImgui()
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.Repaint)
            {
                return;
            }

            float panel = Plugin.PanelSize.Value;
            Rect box = new Rect(Screen.width - panel - 16f, 16f, panel, panel);
            Vector2 origin = new Vector2(box.x + panel * 0.5f, box.y + panel * 0.5f);

            Color oldColor = GUI.color;

            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);

            GUI.color = new Color(1f, 1f, 1f, 0.6f);
            GUI.DrawTexture(new Rect(box.x, box.y, panel, 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x, box.yMax - 2, panel, 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x, box.y, 2, panel), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.xMax - 2, box.y, 2, panel), Texture2D.whiteTexture);

            if (_hasPlayer)
            {
                float half = panel * 0.5f - 3f;

                int n = _trail.Count;
                for (int i = 0; i < n; i++)
                {
                    // Uses _pixelsPerUnit directly, since IMGUI coordinates are already screen
                    // pixels.
                    Vector2 d = (_trail[i] - _playerPos) * _pixelsPerUnit;
                    if (Mathf.Abs(d.x) > half || Mathf.Abs(d.y) > half)
                    {
                        continue;
                    }

                    float t = n > 1 ? (float)i / (n - 1) : 1f;
                    GUI.color = new Color(0.3f, 0.8f, 1f, 0.25f + 0.6f * t);
                    // IMGUI y grows downward, so map y is subtracted to keep positive y pointing
                    // up, as in the texture path.
                    GUI.DrawTexture(new Rect(origin.x + d.x - 2f, origin.y - d.y - 2f, 4f, 4f),
                        Texture2D.whiteTexture);
                }

                GUI.color = new Color(1f, 0.25f, 0.2f, 1f);
                GUI.DrawTexture(new Rect(origin.x - 4f, origin.y - 4f, 8f, 8f), Texture2D.whiteTexture);

                float rad = _headingDeg * Mathf.Deg2Rad;
                Vector2 forward = new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
                GUI.color = Color.white;
                for (int k = 1; k <= 3; k++)
                {
                    // Dots at 10, 14 and 18 pixels from the centre.
                    float dist = 6f + k * 4f;
                    GUI.DrawTexture(
                        new Rect(origin.x + forward.x * dist - 2f, origin.y - forward.y * dist - 2f, 4f, 4f),
                        Texture2D.whiteTexture);
                }
            }

            // Restores the tint so later IMGUI drawing is not affected.
            GUI.color = oldColor;
        }
    }
}
