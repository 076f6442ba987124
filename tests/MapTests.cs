using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The stand-in engine is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfernoMap.Tests
{
    /// <summary>
    /// Each test loads the plugin as BepInEx does into a new engine and plays frames; results are
    /// read where a user sees them: the log, the map texture and the GUI draws.
    /// </summary>
    public class MapTests
    {
        /// <summary>
        /// The colour the tests expect for a map texel with no trail point, marker or border on it,
        /// such as one whose point was dropped.
        /// </summary>
        private static readonly Color32 Background = new Color32(0, 0, 0, 140);
        private readonly StringWriter _log = new StringWriter();

        /// <summary>
        /// The config must be written before the plugin is created, because BasePlugin's
        /// constructor reads the .cfg named from the GUID at once. Each test gets a new temporary
        /// folder, the invariant culture fixes how numbers print in status lines, and Console is
        /// redirected because ManualLogSource writes there.
        /// </summary>
        private void Start(string config = "", bool ugui = true, bool imgui = true)
        {
            EngineLoop.Reset();
            EngineLoop.HasUgui = ugui;
            EngineLoop.HasImgui = imgui;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "com.local.infernomap.cfg"), config);
            Console.SetOut(_log);
            new Plugin().Load();
        }

        private static Camera AddCamera(string name, float depth = 0f, string tag = "MainCamera")
        {
            Camera cam = new GameObject(name) { tag = tag }.AddComponent<Camera>();
            cam.depth = depth;
            return cam;
        }

        /// <summary>
        /// Each move plays one frame, so every position is in place for exactly one frame before
        /// the next one.
        /// </summary>
        private static void MoveTo(Camera cam, float x, float y = 0f, float z = 0f)
        {
            cam.transform.position = new Vector3(x, y, z);
            Frames(1);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Frame(1f / 60f);
            }
        }

        /// <summary>
        /// Frame replaces Keyboard.current after playing, so each press is seen in exactly one
        /// frame, and times gives that many separate presses.
        /// </summary>
        private static void Press(Func<Keyboard, KeyControl> key, int times = 1)
        {
            for (int i = 0; i < times; i++)
            {
                key(Keyboard.current).wasPressedThisFrame = true;
                Frames(1);
            }
        }

        private string[] StatusLines() => _log.ToString().Split('\n').Where(l => l.Contains("[status]")).ToArray();

        /// <summary>
        /// Plays frames up to the next status line, which comes every 5 s.
        /// </summary>
        private string Status()
        {
            // Waits for a line newer than those already logged; with status lines off this never
            // returns, so the DebugLog test counts lines itself instead.
            int count = StatusLines().Length;
            while (StatusLines().Length == count)
            {
                Frames(1);
            }

            return StatusLines().Last();
        }

        private int Trail() => int.Parse(Regex.Match(Status(), @"trail=(\d+)").Groups[1].Value);

        /// <summary>
        /// Plays past the 0.1 s between redraws, then reads the map texture; at the default zoom a
        /// world unit is 2.95 texels and the player is at texel (64, 64).
        /// </summary>
        private static Color32 MapPixel(int x, int y)
        {
            // Seven frames come to about 0.117 s, which is past the 0.1 s; the texture is
            // row-major, 128 texels a row.
            Frames(7);
            Texture2D tex = (Texture2D)GameObject.Find("InfernoMapImage").GetComponent<RawImage>().texture;
            return tex.GetPixels32()[y * 128 + x];
        }

        [Fact]
        public void StartBindsFileValuesOverDefaultsOnAHostKeptAcrossScenes()
        {
            // The # line is skipped by the config reader; the map starts hidden, so F6 is pressed
            // once before the 200 px panel is checked.
            Start("# two settings\n[Map]\nStartVisible = false\nPanelSize = 200\n");
            Assert.Contains("[Info   : InfernoMap] InfernoMap 0.1.2 loaded. Hotkeys: F6 toggle, F7 clear trail, =/- zoom.", _log.ToString());
            SceneManager.LoadScene("Next");
            // DebugLog keeps its default, so the overlay's status line shows it runs.
            Assert.Contains("scene='Next' camera='none' pos=(0.0,0.0,0.0) trail=0 visible=False ui=uGUI", Status());
            Press(k => k.f6Key);
            Assert.Equal(new Vector2(200f, 200f), GameObject.Find("InfernoMapImage").GetComponent<RawImage>().rectTransform.sizeDelta);
        }

        [Fact]
        public void TrailGrowsOnlyOnceThePlayerMovesBySpacingOnTheMapPlane()
        {
            Start();
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            // A move of 0.5 along x, then 9 along y, which the XZ plane ignores, leaves one point;
            // being 1.5 from the start adds the second.
            MoveTo(cam, 0.5f);
            MoveTo(cam, 0.5f, 9f);
            Assert.Equal(1, Trail());
            MoveTo(cam, 1.5f);
            Assert.Contains("pos=(1.5,0.0,0.0) trail=2", Status());
        }

        [Fact]
        public void OldestPointsGoPastMaxBreadcrumbs()
        {
            Start("[Map]\nMaxBreadcrumbs = 2\n");
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 3f);
            MoveTo(cam, 6f);
            Assert.Equal(2, Trail());
            // At 2.95 texels a unit, the point at x=0 is 6 units behind, at 64 − 17.7 ≈ texel 46,
            // and the point at x=3 is at 64 − 8.85 ≈ 55. With two points kept, the first is gone
            // and the second is drawn faintly, as the oldest.
            Assert.Equal(Background, MapPixel(46, 63));
            Assert.Equal(64, MapPixel(55, 63).a);
        }

        [Fact]
        public void XYPlaneWhenUseXZPlaneIsOffAndNoJumpClearAtZero()
        {
            Start("[Map]\nUseXZPlane = false\n");
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            // On the XY plane a 5-unit z move adds nothing, and a 50-unit y move adds a point
            // rather than clearing the trail.
            MoveTo(cam, 0f, 0f, 5f);
            Assert.Equal(1, Trail());
            MoveTo(cam, 0f, 50f);
            Assert.Equal(2, Trail());
        }

        [Fact]
        public void CameraMainComesFirstElseTheDeepestThatRendersToScreen()
        {
            Start();
            AddCamera("Deep", 9f, "Untagged");
            Camera main = AddCamera("Main Camera");
            Assert.Contains("camera='Main Camera'", Status());
            // With Main Camera off, Deep at depth 9 is expected to win over Low at depth 1, and
            // Texture at depth 20 is passed over because it renders to a texture.
            main.enabled = false;
            AddCamera("Texture", 20f, "Untagged").targetTexture = new RenderTexture();
            AddCamera("Low", 1f, "Untagged");
            Assert.Contains("camera='Deep'", Status());
        }

        [Fact]
        public void WithoutACameraThereIsNoPlayerAndTheTrailStays()
        {
            Start();
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 2f);
            cam.enabled = false;
            Assert.Contains("camera='none' pos=(2.0,0.0,0.0) trail=2", Status());
            // The corner texel, which is white in the uGUI test where a camera is found, takes
            // this colour when there is none.
            Assert.Equal(new Color32(255, 90, 60, 230), MapPixel(0, 0));
        }

        [Fact]
        public void F7AndASceneChangeClearTheTrail()
        {
            Start();
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 2f);
            Press(k => k.f7Key);
            Assert.Equal(1, Trail());
            MoveTo(cam, 4f);
            // The scene load destroys the old camera, so a new one is added; the trail again holds
            // just one point.
            SceneManager.LoadScene("Level2");
            MoveTo(AddCamera("Main Camera"), 4f);
            Assert.Equal(1, Trail());
        }

        [Fact]
        public void SceneChangeKeepsTheTrailWithoutClearOnSceneChange()
        {
            Start("[Maze]\nClearOnSceneChange = false\n");
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 2f);
            // The camera goes with the scene, so the status shows no camera but keeps the last
            // position and both points.
            SceneManager.LoadScene("Level2");
            Assert.Contains("scene='Level2' camera='none' pos=(2.0,0.0,0.0) trail=2", Status());
        }

        [Fact]
        public void JumpClearsOnlyPastClearOnJumpDistanceAndNeverOnAFirstFix()
        {
            Start("[Maze]\nClearOnJumpDistance = 5\n");
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            // One frame without a camera makes the next fix a first fix, so the jump to x=50 keeps
            // the old point. Then 54 is 4 away, under the limit of 5, while 60 is 6 away and
            // clears the trail to one point.
            cam.enabled = false;
            Frames(1);
            cam.enabled = true;
            MoveTo(cam, 50f);
            MoveTo(cam, 54f);
            Assert.Equal(3, Trail());
            MoveTo(cam, 60f);
            Assert.Equal(1, Trail());
        }

        [Fact]
        public void F6HidesTheMapAndZoomKeysStartFromPixelsPerUnit()
        {
            Start("[Map]\nPixelsPerUnit = 10\n");
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 1f);
            // 10 px a unit on a 260 px panel puts the dot one unit back 4 texels left of centre.
            Assert.Equal(204, MapPixel(59, 63).g);
            Press(k => k.equalsKey);
            // One = press moves the same point to texel 57, and one − press brings it back to 59.
            Assert.Equal(204, MapPixel(57, 63).g);
            Press(k => k.minusKey);
            Assert.Equal(204, MapPixel(59, 63).g);
            Press(k => k.f6Key);
            Assert.Null(GameObject.Find("InfernoMapCanvas"));
            Assert.Contains("visible=False", Status());
        }

        [Fact]
        public void ZoomStopsAtSixtyAndAtHalfAPixelPerUnit()
        {
            Start();
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 1f);
            // Texels a unit are px × 128 / 260. At the 60 px cap that is about 29.5, so the point
            // one unit back lands at texel 34. At the 0.5 px floor it is about 0.25, so the points
            // 99 and 100 units back land at 39.
            Press(k => k.numpadPlusKey, 12);
            Assert.Equal(204, MapPixel(34, 63).g);
            MoveTo(cam, 100f);
            Press(k => k.numpadMinusKey, 30);
            Assert.Equal(204, MapPixel(39, 63).g);
        }

        [Fact]
        public void UguiMapIsAClickThroughTopRightPanelKeptAcrossScenes()
        {
            Start();
            // The scene is loaded first, so the canvas checked afterwards is one kept across the
            // load.
            SceneManager.LoadScene("Level2");
            MoveTo(AddCamera("Main Camera"), 0f);
            Assert.Equal(32000, GameObject.Find("InfernoMapCanvas").GetComponent<Canvas>().sortingOrder);
            RawImage image = GameObject.Find("InfernoMapImage").GetComponent<RawImage>();
            Assert.False(image.raycastTarget);
            Assert.Equal(new Vector2(1f, 1f), image.rectTransform.anchorMin);
            Assert.Equal(new Vector2(-16f, -16f), image.rectTransform.anchoredPosition);
            Assert.Equal(new Vector2(260f, 260f), image.rectTransform.sizeDelta);
            Texture2D tex = (Texture2D)image.texture;
            Assert.Equal(FilterMode.Point, tex.filterMode);
            Assert.Equal(128 * 128, tex.GetPixels32().Length);
            Assert.Equal(new Color32(255, 255, 255, 170), MapPixel(0, 0));
            Assert.Equal(new Color32(255, 64, 51, 255), MapPixel(64, 64));
        }

        [Fact]
        public void TextureShowsHeadingDotsAndATrailFadingFromOldToNew()
        {
            Start();
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            MoveTo(cam, 3f);
            cam.transform.eulerAngles = new Vector3(0f, 90f, 0f);
            MoveTo(cam, 6f);
            Assert.All(new[] { 70, 73, 76 }, x => Assert.Equal(new Color32(255, 255, 255, 255), MapPixel(x, 63)));
            Assert.Equal(64, MapPixel(46, 63).a);
            Assert.Equal(140, MapPixel(55, 63).a);
        }

        [Fact]
        public void TextureRedrawsAtMostTenTimesASecondAndADestroyedCanvasIsRebuilt()
        {
            Start();
            Camera cam = AddCamera("Main Camera");
            MoveTo(cam, 0f);
            cam.enabled = false;
            Frames(1);
            Texture2D tex = (Texture2D)GameObject.Find("InfernoMapImage").GetComponent<RawImage>().texture;
            // Only one frame, about 0.017 s, has passed since the camera went off, so the corner
            // still holds the white of the last redraw; after MapPixel's seven frames it has been
            // redrawn.
            Assert.Equal(255, tex.GetPixels32()[0].g);
            Assert.Equal(90, MapPixel(0, 0).g);
            // Destroying the canvas makes the next frame build the overlay again, which the second
            // log line confirms.
            GameObject.Destroy(GameObject.Find("InfernoMapCanvas"));
            Frames(1);
            Assert.Equal(90, MapPixel(0, 0).g);
            Assert.Equal(2, Regex.Matches(_log.ToString(), "uGUI overlay created").Count);
        }

        [Fact]
        public void ImguiDrawsThePanelOnRepaintOnlyWhereUguiIsMissing()
        {
            Start(ugui: false);
            MoveTo(AddCamera("Main Camera"), 0f);
            // Background, four border strips, one trail point, the marker and three heading dots.
            Assert.Equal(10, GUI.Draws.Count);
            // The first draw is the background, at x = 1920 − 260 − 16 = 1644 and 16 px from the
            // top.
            Assert.Equal(new Rect(1920f - 260f - 16f, 16f, 260f, 260f), GUI.Draws[0].Rect);
            Assert.Contains("ui=IMGUI", Status());
            Press(k => k.f6Key);
            // GUI.Draws is cleared every frame, so an empty list means the hidden map draws
            // nothing.
            Assert.Empty(GUI.Draws);
        }

        [Fact]
        public void FailingImguiIsLoggedOnceAndTheStatusSaysNone()
        {
            Start(ugui: false, imgui: false);
            // With both UIs stripped, DrawTexture throws every time, yet ten frames must give only
            // one error line.
            Frames(10);
            Assert.Single(Regex.Matches(_log.ToString(), "IMGUI drawing failed"));
            Assert.Contains("ui=none", Status());
        }

        [Fact]
        public void StatusLineEveryFiveSeconds()
        {
            Start();
            MoveTo(AddCamera("Main Camera"), 1f, 2f, 3f);
            // Together with the move's frame this makes 360 frames, or 6 s, which must hold two
            // status lines; the second must report the camera, the position and onGUI=0.
            Frames(359);
            string[] lines = StatusLines();
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"\[status\] scene='' camera='Main Camera' pos=\(1\.0,2\.0,3\.0\) trail=1 visible=True ui=uGUI updates=\d+ onGUI=0", lines[1]);
        }

        [Fact]
        public void NoStatusLineWithoutDebugLog()
        {
            Start("[Debug]\nDebugLog = false\n");
            // Status() would never return here, so the 6 s of frames are played directly and the
            // lines counted.
            Frames(360);
            Assert.Empty(StatusLines());
        }
    }
}
