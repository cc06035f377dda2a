/*
 * Checks the on-screen box, drawn as TextMeshPro texts on a screen-space overlay canvas. The texts
 * use the game font with an outline-free copy of its material. Unused lines are hidden, and
 * nothing is drawn until the font turns up. The canvas is rebuilt after a scene load or an outside
 * destroy, and hidden slots are warmed up while the box is closed. Live counts every loaded object
 * of a type, inactive ones included, so counts cover everything the renderer has made.
 */
using System.Linq;
using PeakTTS.Example;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PeakTTS.Tests
{
    public class RendererTests : MixerTestBase
    {
        private static T[] Live<T>() where T : Object => Resources.FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        /// <summary>
        /// Opens the box with one key press and a frame, then returns the same host for use in a
        /// using block.
        /// </summary>
        private static GameHost OpenBox(GameHost host)
        {
            host.Send(EventType.KeyDown, GameHost.OpenKey);
            host.Frame();
            return host;
        }

        [Fact]
        public void TheBoxLinesAreCanvasTextsInTheGameFontWithACleanCopyOfItsMaterial()
        {
            using (var host = OpenBox(new GameHost()))
            {
                // Only active, visible texts are counted, since warmed-up slots stay present but
                // hidden.
                TextMeshProUGUI[] lines = Live<TextMeshProUGUI>().Where(t => t.gameObject.activeSelf && t.color.a > 0.01f).ToArray();
                Assert.Equal(2, lines.Length);
                foreach (TextMeshProUGUI line in lines)
                {
                    Assert.Same(host.Font, line.font);
                    // Each line sits two levels below its canvas.
                    Assert.Equal(RenderMode.ScreenSpaceOverlay, line.transform.parent.parent.GetComponent<Canvas>().renderMode);
                    Material clean = line.fontSharedMaterial;
                    // The material must be a separate copy: the font's own keeps its 0.3 outline
                    // and keyword, while the copy has zero outline width and a white face.
                    Assert.NotSame(host.Font.material, clean);
                    Assert.Equal(0f, clean.GetFloat("_OutlineWidth"));
                    Assert.Equal(Color.white, clean.GetColor("_FaceColor"));
                    Assert.False(clean.IsKeywordEnabled("OUTLINE_ON"));
                }
                Assert.Equal(0.3f, host.Font.material.GetFloat("_OutlineWidth"));
                Assert.True(host.Font.material.IsKeywordEnabled("OUTLINE_ON"));
            }
        }

        [Fact]
        public void ARepaintWithFewerLinesHidesTheRestAndOtherEventsLeaveTheSlots()
        {
            using (var host = OpenBox(new GameHost(piperPath: "")))
            {
                host.TypeLine("Hello");
                // The engine failure adds a third line to the two usual ones.
                Assert.True(host.RunUntil(() => host.Screen().Length == 3, 10));
                int slots = Live<TextMeshProUGUI>().Length;

                // Layout and a plain key event must neither change the lines nor create or destroy
                // text objects.
                host.Send(EventType.Layout);
                host.Send(EventType.KeyDown, KeyCode.None, 'x');
                Assert.Equal(3, host.Screen().Length);
                Assert.Equal(slots, Live<TextMeshProUGUI>().Length);

                // Escape closes the box, and the next repaint hides every line and every
                // background image.
                host.Send(EventType.KeyDown, KeyCode.Escape);
                host.Send(EventType.Repaint);
                Assert.Empty(host.Screen());
                Assert.DoesNotContain(Live<RawImage>(), image => image.gameObject.activeSelf && image.color.a > 0.01f);
            }
        }

        [Fact]
        public void BeforeTheFontExistsTextFallsBackAndTheFontIsFoundByAScanEveryTwoSeconds()
        {
            using (var host = OpenBox(new GameHost(withFont: false)))
            {
                // Without the font nothing is drawn, and a font added later is not picked up on
                // the next frame, only after the two-second rescan.
                Assert.Empty(host.Screen());
                host.AddFont();
                host.Frame();
                Assert.Empty(host.Screen());

                System.Threading.Thread.Sleep(2000);
                host.Frame();
                Assert.Equal(2, host.Screen().Length);
            }
        }

        [Fact]
        public void ASceneLoadDropsTheCanvasAndTheNextFrameBuildsANewOne()
        {
            using (var host = OpenBox(new GameHost()))
            {
                Canvas canvas = Live<Canvas>().Single();
                TextMeshProUGUI line = Live<TextMeshProUGUI>().First();

                // Loading a scene destroys the canvas and its texts, which Unity's overloaded ==
                // reports as null; the next frame builds exactly one new canvas.
                SceneManager.LoadScene("Airport");
                Assert.True(canvas == null);
                Assert.True(line == null);

                host.Frame();
                Assert.True(Live<Canvas>().Single() != null);
                Assert.Equal(2, host.Screen().Length);

                // Destroyed from outside, the canvas is rebuilt with new slots.
                Object.Destroy(Live<Canvas>().Single().gameObject);
                host.Frame();
                Assert.Equal(2, host.Screen().Length);
            }
        }

        [Fact]
        public void WhileTheBoxIsClosedWarmUpPreparesInvisibleSlotsAFewAtATimeUpToItsLimits()
        {
            using (var host = new GameHost())
            {
                // One closed repaint makes three images and one text; thirty more stop at 48
                // images and 24 texts rather than growing further, all clear and off screen, so
                // warm-up is spread over repaints and capped.
                host.Send(EventType.Repaint);
                Assert.Equal(3, Live<RawImage>().Length);
                Assert.Single(Live<TextMeshProUGUI>());

                for (int i = 0; i < 30; i++)
                    host.Send(EventType.Repaint);
                Assert.Equal(48, Live<RawImage>().Length);
                Assert.Equal(24, Live<TextMeshProUGUI>().Length);
                Assert.All(Live<RawImage>(), image => Assert.Equal(Color.clear, image.color));
                Assert.Empty(host.Screen());
            }
        }
    }
}
