/*
 * Draws a top-right row of buttons, one per sandbox scene except the active one, and loads that
 * scene when its button is clicked.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LANDANIX.Sandbox
{
    public sealed class SandboxSceneSwitcher : MonoBehaviour
    {
        /// <summary>
        /// Parallel to Labels: entry i of each array is the same scene, so both must keep one
        /// length and order.
        /// </summary>
        private static readonly string[] Scenes = { "Bac_Planete", "Bac_Zone", "Bac_Restauration" };
        private static readonly string[] Labels = { "Planète", "Mesure", "Restauration" };

        private void OnGUI()
        {
            // Sizes follow the screen but never drop below 150 by 110 pixels.
            float width = Mathf.Max(Screen.width * 0.16f, 150f);
            float height = Mathf.Max(Screen.height * 0.07f, 110f);
            float margin = Screen.height * 0.016f;
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.024f)
            };
            string current = SceneManager.GetActiveScene().name;
            int slot = 0;
            for (int i = 0; i < Scenes.Length; i++)
            {
                if (Scenes[i] == current)
                {
                    // Skipping leaves slot unchanged, so the buttons left close up without a gap.
                    continue;
                }

                // Buttons fill leftward from the right edge; at 1920 by 1080, slot 0 starts at x
                // 1595.52 and slot 1 at 1271.04.
                Rect rect = new Rect(Screen.width - (width + margin) * (slot + 1), margin, width, height);
                if (GUI.Button(rect, Labels[i], style))
                {
                    SceneManager.LoadScene(Scenes[i]);
                }

                slot++;
            }
        }
    }
}
