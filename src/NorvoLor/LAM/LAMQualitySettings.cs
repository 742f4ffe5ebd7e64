/*
 * Maps Unity quality levels to per-level grass and terrain settings and applies them. Start picks
 * the entry closest to Unity's current quality level and applies it with force. SetLevel sets
 * Unity's level and compares the new entry with Levels[CurrentLevel], so it changes only what
 * differs: batched foliage density, shadows and cull distances, the main camera's per-layer cull
 * distances, the fade range of GrassWind materials, and a global tessellation shader keyword.
 * CurrentLevel must still name the old entry during that comparison. OnGUI shows level buttons and
 * a frame-rate readout fed by Update's ring buffer, and RefreshGrassSettings lets other code
 * rescale the collected fade materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvoLor.LAM
{
    public class LAMQualitySettings : MonoBehaviour
    {
        [System.Serializable]
        public class QualityLevelData
        {
            /// <summary>
            /// Unity quality level index that this entry corresponds to; it is passed to
            /// QualitySettings.SetQualityLevel.
            /// </summary>
            [QualityLevel]
            public int QualityLevel;
            public bool DisableGrassShadows;
            public float GrassDrawDistance;
            [Range(0, 1)]
            public float GrassDensityMultiplier;
            public bool DisableTerrainTesselation;
        }

        public QualityLevelData[] Levels;
        /// <summary>
        /// Layers that count as grass: a foliage type is affected only when its patch prefab sits
        /// on one of these layers, and only these camera cull distance entries are overwritten.
        /// </summary>
        public LayerMask GrassLayers;
        public bool ShowGui;

        /// <summary>
        /// Static, so RefreshGrassSettings can reach it without an instance; it is refilled on each
        /// SetLevel that changes the grass settings.
        /// </summary>
        private static readonly List<Material> m_GrassFadingMaterials = new List<Material>();
        private bool m_GuiVisible = true;
        /// <summary>
        /// Ring buffer of the last ten unscaled frame times, filled by Update.
        /// </summary>
        private readonly float[] m_Times = new float[10];

        public int CurrentLevel { get; private set; }

        private void Start()
        {
            // CurrentLevel already equals the target here, so the comparisons inside SetLevel see
            // no change; the force flag makes every setting apply anyway.
            CurrentLevel = GetMatchingLevel(QualitySettings.GetQualityLevel());
            SetLevel(Levels[CurrentLevel], true);
        }

        /// <summary>
        /// Returns the index of the entry whose QualityLevel is nearest, where an entry above wins
        /// ties against one below and later entries win ties among those above. Example: levels {0,
        /// 2, 5} and Unity level 3 give index 1, Unity level 4 gives index 2, and levels {2, 4}
        /// with Unity level 3 give index 1. An empty Levels array gives -1.
        /// </summary>
        public int GetMatchingLevel(int unityQualityLevel)
        {
            var idx = -1;
            var dist = int.MaxValue;
            for (var i = 0; i < Levels.Length; i++)
            {
                var curDist = Levels[i].QualityLevel - unityQualityLevel;
                if (curDist >= 0 && curDist <= Math.Abs(dist))
                {
                    idx = i;
                    dist = curDist;
                }
                if (curDist < 0 && -curDist < Math.Abs(dist))
                {
                    idx = i;
                    dist = curDist;
                }
            }
            return idx;
        }

        /// <summary>
        /// Out-of-range indices are ignored. CurrentLevel changes only after applying, because the
        /// private SetLevel compares against the old entry.
        /// </summary>
        public void SetLevel(int index)
        {
            if (index >= 0 && index < Levels.Length)
            {
                SetLevel(Levels[index]);
                CurrentLevel = index;
            }
        }

        private void SetLevel(QualityLevelData levelData, bool force = false)
        {
            QualitySettings.SetQualityLevel(levelData.QualityLevel);

            // apply grass settings; the fade list is cleared only when ApplyGrassSettings goes on
            // to refill it
            var current = Levels[CurrentLevel];
            if (force || levelData.GrassDensityMultiplier != current.GrassDensityMultiplier || levelData.DisableGrassShadows != current.DisableGrassShadows || levelData.GrassDrawDistance != current.GrassDrawDistance)
                m_GrassFadingMaterials.Clear();

            // Grass settings are applied to every LAMBatchedFoliage in the scene.
            var foliages = FindObjectsOfType<LAMBatchedFoliage>();
            foreach (var foliage in foliages)
            {
                ApplyGrassSettings(foliage, levelData, force);
            }

            // adjust grass drawing camera setting, if needed
            if (levelData.GrassDrawDistance != Levels[CurrentLevel].GrassDrawDistance || force)
            {
                // The main camera's cull distances live in a SetLayerCullDistances component; on
                // first use that component is added and seeded with the camera's current
                // distances.
                var cam = Camera.main;
                var d = cam.GetComponent<SetLayerCullDistances>();
                var dist = d ? d.LayerDistances : cam.layerCullDistances;
                if (!d)
                {
                    d = cam.gameObject.AddComponent<SetLayerCullDistances>();
                    d.ApplyToEditorCamera = true;
                    d.LayerDistances = dist;
                }

                // Unity keeps one cull distance per layer (32 entries); a missing or wrongly sized
                // array is rebuilt with farClipPlane for every layer.
                if (dist == null || dist.Length != 32)
                    dist = Enumerable.Repeat(cam.farClipPlane, 32).ToArray();
                for (var i = 0; i < dist.Length; i++)
                {
                    if ((GrassLayers & (1 << i)) != 0)
                    {
                        dist[i] = levelData.GrassDrawDistance;
                    }
                }
                cam.layerCullDistances = dist;

                //update the grass distance in shaders that have fade to avoid fading out issues
                foreach (var mat in m_GrassFadingMaterials)
                {
                    var startFade = mat.GetFloat("_FadeStart");
                    var endFade = mat.GetFloat("_FadeEnd");
                    // Keeps the start-to-end fade ratio; for example, start 40 and end 80 with a
                    // new distance of 120 give start 60 and end 120.
                    mat.SetFloat("_FadeStart", levelData.GrassDrawDistance * (startFade / endFade));
                    mat.SetFloat("_FadeEnd", levelData.GrassDrawDistance);
                }
            }

            // shader flag
            if (levelData.DisableTerrainTesselation != Levels[CurrentLevel].DisableTerrainTesselation || force)
            {
                // The keyword is set globally, so every shader that checks it is affected.
                if (levelData.DisableTerrainTesselation)
                    Shader.EnableKeyword("LAM_DISABLE_TESSELATION");
                else
                    Shader.DisableKeyword("LAM_DISABLE_TESSELATION");
            }
        }

        /// <summary>
        /// Returns at once unless density, shadows or draw distance differ from the current level,
        /// or force is set. Otherwise it updates each grass type of this foliage and its existing
        /// patches.
        /// </summary>
        private void ApplyGrassSettings(LAMBatchedFoliage foliage, QualityLevelData levelData, bool force)
        {
            var densityChanged = levelData.GrassDensityMultiplier != Levels[CurrentLevel].GrassDensityMultiplier || force;
            if (!densityChanged
                && levelData.DisableGrassShadows == Levels[CurrentLevel].DisableGrassShadows
                && levelData.GrassDrawDistance == Levels[CurrentLevel].GrassDrawDistance)
                return;

            foliage.CancelPendingRebuild();

            for (var i = 0; i < foliage.Types.Length; i++)
            {
                var type = foliage.Types[i];
                // Bit test on the prefab's layer; for example, a prefab on layer 8 needs bit 256
                // set in GrassLayers.
                if (type.PatchPrefab == null || (1 << type.PatchPrefab.gameObject.layer & GrassLayers) == 0)
                    continue; // only affect selected grass types

                var renderer = type.PatchPrefab.GetComponent<MeshRenderer>();

                // save materials that have fade
                var mat = renderer.sharedMaterial;
                // Only GrassWind materials have fade parameters, and each one is collected once
                // even when several types share it.
                if (mat.shader.name == "LAM/Foliage/GrassWind" && !m_GrassFadingMaterials.Contains(mat))
                {
                    m_GrassFadingMaterials.Add(mat);
                }

                var currentMode = renderer.shadowCastingMode;
                // targetMode is the desired mode. currentMode approximates the mode patches
                // currently use, so the patches are only touched on a real change.
                var targetMode = levelData.DisableGrassShadows ? ShadowCastingMode.Off : currentMode;

                // current target is disabled, we need to restore the prefab to be re-used
                if (Levels[CurrentLevel].DisableGrassShadows)
                    currentMode = ShadowCastingMode.Off;

                // Both values are written for every grass type, even when only another setting
                // changed.
                type.ForceDisableShadows = levelData.DisableGrassShadows;
                type.DensityAdjustment = levelData.GrassDensityMultiplier;

                // density updated - mark for rebuild
                if (densityChanged || force)
                {
                    // Only types rebuilt at runtime are cleared; the others keep their patches.
                    if (type.UpdateAtRuntime)
                        foliage.ClearType(i);
                }

                // shadow setting changed
                if (targetMode != currentMode || force)
                {
                    // Pushes the new mode to patches that already exist, skipping destroyed ones.
                    if (type.PatchesHolder)
                    {
                        foreach (var patch in type.PatchesHolder.LAMPatches)
                            if (patch)
                                patch.ShadowCastingMode(targetMode);
                    }
                }

                // grass drawing distance changed - update
                if (levelData.GrassDrawDistance != Levels[CurrentLevel].GrassDrawDistance || force)
                {
                    if (type.RuntimeCulling)
                    {
                        // Keeps shadow culling in proportion to the cull distance; for example,
                        // shadow 30 and cull 60 with a draw distance of 100 give 50 and 100. The
                        // ratio is taken from CullDistance, not from the override.
                        float ratio = type.ShadowCullDistance / type.CullDistance;
                        type.OverrideCullDistance = levelData.GrassDrawDistance;
                        foliage.GrassRebuildDistance = levelData.GrassDrawDistance;

                        if (type.PatchesHolder)
                            type.PatchesHolder.UpdateCullDistances(levelData.GrassDrawDistance * ratio, levelData.GrassDrawDistance);
                    }
                }
            }

        }

        private void Update()
        {
            // Frame count modulo 10 picks the slot, so the buffer always holds the latest ten
            // frames.
            m_Times[Time.frameCount % m_Times.Length] = Time.unscaledDeltaTime;
        }

        private void OnGUI()
        {
            if (!ShowGui)
                return;
            // Tab toggles the panel, and the return skips drawing for that event.
            if (Event.current.rawType == EventType.KeyDown && Event.current.keyCode == KeyCode.Tab)
            {
                m_GuiVisible = !m_GuiVisible;
                return;
            }
            if (!m_GuiVisible)
                return;

            // A 200 by 230 box at the left edge, vertically centred.
            GUILayout.BeginArea(new Rect(0, Screen.height / 2 - 115, 200, 230), GUI.skin.box);
            GUILayout.BeginVertical();
            GUILayout.Label("Press TAB to hide");

            GUILayout.Label("Select quality level");

            for (var i = 0; i < Levels.Length; i++)
            {
                // The active level is shown as ">> n <<".
                if (GUILayout.Button(i == CurrentLevel ? ">> " + i + " <<" : string.Empty + i, GUILayout.Height(32)))
                {
                    SetLevel(i);
                }
                GUILayout.Space(6);
            }

            // Frame times are converted to milliseconds.
            var min = float.MaxValue;
            var max = 0f;
            var mean = 0f;
            foreach (var t in m_Times)
            {
                min = Mathf.Min(t*1000, min);
                max = Mathf.Max(t * 1000, max);
                mean += t * 1000;
            }
            mean /= m_Times.Length;

            // FPS comes from the slowest of the last ten frames; for example, a worst frame of 25
            // ms shows 40.
            GUILayout.Label("FPS: " + string.Format("{0:0}", 1000f/max));
            GUILayout.BeginHorizontal();
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndArea();

        }

        /// <summary>
        /// Subtracts 20 from the distance and rescales every collected material, keeping its
        /// start-to-end ratio. For example, distance 200 sets _FadeEnd to 180, and start/end 50/100
        /// become 90/180. The update is skipped when nothing is collected or when the first
        /// material's _FadeEnd already equals distance minus 20.
        /// </summary>
        public static void RefreshGrassSettings(float GrassDrawDistance)
        {
            //update grass distance for fade shaders if the distance changed(by MapMagic for example)
            if (m_GrassFadingMaterials.Count > 0 && m_GrassFadingMaterials[0].GetFloat("_FadeEnd") != GrassDrawDistance - 20)
            {
                GrassDrawDistance -= 20; //keep a small buffer zone where the player can see the grass but not all of it

                for (int i=0; i < m_GrassFadingMaterials.Count; i++)
                {
                    var startFade = m_GrassFadingMaterials[i].GetFloat("_FadeStart");
                    var endFade = m_GrassFadingMaterials[i].GetFloat("_FadeEnd");
                    m_GrassFadingMaterials[i].SetFloat("_FadeStart", GrassDrawDistance * (startFade / endFade));
                    m_GrassFadingMaterials[i].SetFloat("_FadeEnd", GrassDrawDistance);
                }
            }
        }
    }

    public class QualityLevelAttribute : PropertyAttribute
    {
        
    }
}
