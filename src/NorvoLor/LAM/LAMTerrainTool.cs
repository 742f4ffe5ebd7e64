/*
 * Binds a Unity terrain to a LAM material and keeps the two in step. The MetaData entry picked by
 * Shader names the shader and caps the layer count. EnsureInstance creates a material from that
 * shader and makes it the terrain's template. EnsureLayerCount rebuilds the terrain's splat
 * prototypes, with slot 0 as a placeholder and the following slots taken from Layers.
 * ApplyMaterialProperties runs both of those steps and then copies each layer's settings into
 * numbered shader properties, while OnValidate runs only the first two steps.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace NorvoLor.LAM
{
    /// <summary>
    /// Основной класс, магия происходит здесь
    /// </summary>
    [ExecuteInEditMode]
    public class LAMTerrainTool : MonoBehaviour
    {
        /// <summary>
        /// Тип шейдера LAM, доступен в панели Terrain > Terrain Settings > Advanced Shading
        /// </summary>
        public enum ShaderType
        {
            AdditiveWith3AutoLayers, // 3 слоя с auto-painting и без tesselation, работает на DX9
            DisplacementWith3Layers, // 3 слоя с tesselation, нужен DX11-level hardware
            DisplacementWith6Layers, // 6 слоев с tesselation, нужен DX11-level hardware
        }

        /// <summary>
        /// Per-shader facts read through MetaData; MaxLayers and HasAdditiveLayers decide how
        /// EnsureLayerCount sizes the splat prototype array.
        /// </summary>
        public class ShaderTypeMetaData
        {
            public string ShaderName;
            public string Description;
            /// <summary>
            /// Caps the layer count EnsureLayerCount computes from Layers.
            /// </summary>
            public int MaxLayers;
            /// <summary>
            /// When true, EnsureLayerCount keeps any splat prototypes the terrain already has
            /// beyond the LAM layers instead of trimming the array.
            /// </summary>
            public bool HasAdditiveLayers;
            public bool HasTesselation;
        }

        /// <summary>
        /// Хранит информацию о каждом типе шейдера, тк количество слоев и состав текстур шейдера, зависит от выбранного типа шейдера.
        /// </summary>
        public static readonly ShaderTypeMetaData[] MetaData = new[]
        {
            new ShaderTypeMetaData()
            {
                // Entries are looked up by (int)Shader, so their order must match ShaderType; this
                // first one belongs to AdditiveWith3AutoLayers.
                ShaderName = "LAM/Terrain/L3_Additive",
                Description = "Supports 3 LAM layers with auto-paint. Does not support " +
                              "tesselation, but works on DX9-level hardware. Supports additive " +
                              "layers (no auto-paint and no heightmask-based mixing).",
                MaxLayers = 3,
                HasAdditiveLayers = true,
                HasTesselation = false,
            },
            new ShaderTypeMetaData()
            {
                ShaderName = "LAM/Terrain/L3_Displacement",
                Description = "Supports 3 LAM layers with auto-paint, heightmask-based mixing and hardware tesselation. Requires DX11-level hardware.",
                MaxLayers = 3,
                HasAdditiveLayers = false,
                HasTesselation = true,
            },
            new ShaderTypeMetaData()
            {
                ShaderName = "LAM/Terrain/L6_Displacement",
                Description = "Supports 6 LAM layers with auto-paint, heightmask-based mixing and hardware tesselation. Requires DX11-level hardware.",
                MaxLayers = 6,
                HasAdditiveLayers = false,
                HasTesselation = true,
            }
        };

        /// <summary>
        /// Хранит информацию о слое, включая текстуры и настройки.
        /// </summary>
        [Serializable]
        public class LayerDefinition
        {
            public string Name;

            public Texture2D ColorTexture;
            public Texture2D NormalsTexture;
            public Texture2D SMOTexture;
            public Color Specular;
            /// <summary>
            /// ApplyLayerDefinition also floors this at .001 before sending it as MixAmount, so a
            /// zero set from code never reaches the shader.
            /// </summary>
            [Range(.001f, 1)]
            public float TextureBleed = .1f;
            [Range(0f, 1)]
            public float DisplacementScale = 0.1f;
            [Range(0f, 1)]
            public float Roughness = 1f;

            /// <summary>
            /// FormerlySerializedAs lets values saved under the old field name load into this one.
            /// </summary>
            [FormerlySerializedAs("NoiseAmount")]
            public float OverlayStrength;
            [FormerlySerializedAs("NoiseScale")]
            public float OverlayScale = 1;

            /// <summary>
            /// Scale and ScaleFar are multiplied by the tool's GlobalScale in ApplyLayerDefinition
            /// and, for triplanar layers, divided by the terrain's height.
            /// </summary>
            public float Scale = 15;
            public float ScaleFar = 2;
            /// <summary>
            /// Passed to the shader unchanged, unlike the two scales above.
            /// </summary>
            public float ScaleMixStart = 30;
            public float ScaleMixEnd = 300;

            /// <summary>
            /// When false, ApplyLayerDefinition writes -1..-1 angle and height ranges through
            /// ClearLayerDefinition instead of the curves below.
            /// </summary>
            public bool UseAuto = true;
            /// <summary>
            /// Only From, To and Smoothing reach the shader; Smoothing starts at 0 here and is
            /// raised to .1 when sent.
            /// </summary>
            public TrapezoidCurve Angle = new TrapezoidCurve() { From = -30, To = 120 };
            public TrapezoidCurve Height = new TrapezoidCurve() { From = -1, To = 600 };
            public bool UseTriplanarProjection;
        }

        /// <summary>
        /// Хранит информацию о displacement.
        /// </summary>
        [Serializable]
        public class TessData
        {
            /// <summary>
            /// These fields go straight to the _Tess* and _Disp* properties; GlobalScale here feeds
            /// _DispScale and is separate from the tool's GlobalScale, which scales layer textures.
            /// </summary>
            public float RangeMin = 10;
            public float RangeMax = 100;
            public float Tesselation = 4;
            [Range(.1f, 8)] public float FalloffPower = 1;
            public float GlobalScale = 1;
        }
        /// <summary>
        /// Replaced with Texture2D.whiteTexture on every EnsureLayerCount call and used as the
        /// texture of splat slot 0.
        /// </summary>
        public Texture2D IconAuto;
        /// <summary>
        /// Тип шейдера LAM, доступен в панели Terrain > Terrain Settings > Advanced Shading
        /// </summary>
        public ShaderType Shader;
        /// <summary>
        /// Списко слоев LAM
        /// </summary>
        public LayerDefinition[] Layers = new LayerDefinition[0];
        /// <summary>
        /// Цветовое наложение LAM, доступно в панели LAM > Edit: Global > Noise
        /// </summary>
        [FormerlySerializedAs("Noise")]
        public Texture2D ColorOverlay;
        /// <summary>
        /// Наложение LAM, доступно в панели LAM > Edit: Global > P.Paint
        /// </summary>
        public Texture2D ColorPaintTexture;
        /// <summary>
        /// Палитра из текстур Terrain.
        /// </summary>
        [HideInInspector]
        public SplatPrototype[] oldsp = new SplatPrototype[1];
        /// <summary>
        /// Множитель ObservationScale LAM, доступно в панели LAM > Edit: Global > ObservationScale
        /// </summary>
        [FormerlySerializedAs("NoiseScaleMultiplier")]
        public float OverlayScaleMultiplier = 1;
        /// <summary>
        /// Хранит данные UV mapping для displacement,  доступно в панели LAM > Edit: Global > UV mapping
        /// </summary>
        public TessData Displacement = new TessData();
        /// <summary>
        /// Хранит масштаб displacement,  доступно в панели LAM > Edit: Global > Scale
        /// </summary>
        public float GlobalScale = 1;
        /// <summary>
        /// Доступно в панели LAM > Edit: Global > [Auto Paint badge]
        /// </summary>
        public bool AutoDebugMode;

        /// <summary>
        /// Created by EnsureInstance and set as the terrain's material template; stays null when
        /// the shader could not be found.
        /// </summary>
        Material m_MaterialInstance;
        /// <summary>
        /// Cached by Start, OnValidate or ApplyMaterialProperties; the methods that touch
        /// terrainData rely on it being set.
        /// </summary>
        Terrain m_Terrain;

        /// <summary>
        /// Name from the MetaData entry at (int)Shader, compared with the live material's shader
        /// name to detect a change.
        /// </summary>
        private string CurrentShader { get { return MetaData[(int)Shader].ShaderName; } }

        /// <summary>
        /// The terrain must be cached before EnsureInstance assigns the template;
        /// ApplyMaterialProperties then repeats EnsureInstance, which does nothing now because the
        /// shader name already matches.
        /// </summary>
        private void Start()
        {
            m_Terrain = GetComponent<Terrain>();
            EnsureInstance();
            ApplyMaterialProperties();
            m_Terrain.Flush();
        }

        /// <summary>
        /// Runs in the editor when inspector values change; it rebuilds the material and splat
        /// prototypes but uploads no layer properties, which only ApplyMaterialProperties does.
        /// </summary>
        private void OnValidate()
        {
            if (m_Terrain == null)
            {
                m_Terrain = GetComponent<Terrain>();
            }

            // Without terrain data there are no splat prototypes to rebuild, so the method stops
            // after logging.
            if (m_Terrain == null || m_Terrain.terrainData == null)
            {
                Debug.LogError("LAMTerrainTool must be attached to valid terrain object", this);
                return;
            }

            EnsureInstance();
            EnsureLayerCount();
        }

        private void OnDestroy()
        {
            // The material EnsureInstance built goes with this component, so none is left behind.
            if (m_MaterialInstance != null)
                DestroyImmediate(m_MaterialInstance);
        }

        /// <summary>
        /// Builds a new material when there is none or when Shader now names a different shader
        /// than the current material uses.
        /// </summary>
        private void EnsureInstance()
        {
            if (m_MaterialInstance == null || m_MaterialInstance.shader.name != CurrentShader)
            {
                if (m_MaterialInstance != null)
                {
                    // Each switch destroys the previous instance before a new one is made.
                    DestroyImmediate(m_MaterialInstance);
                }

                var shader = UnityEngine.Shader.Find(CurrentShader);
                // If the shader is missing, m_MaterialInstance stays null, so the template is not
                // reassigned and ApplyMaterialProperties stops at its null check.
                if (shader == null)
                {
                    Debug.LogError("Shader " + CurrentShader + " not found");
                    return;
                }

                m_MaterialInstance = new Material(shader);

                // The Custom material type makes the terrain render with materialTemplate instead
                // of a built-in material.
                m_Terrain.materialType = Terrain.MaterialType.Custom;
                m_Terrain.materialTemplate = m_MaterialInstance;
            }
        }

        /// <summary>
        /// Makes the terrain's splat prototypes match Layers: slot 0 holds the white icon and slot
        /// i holds layer i - 1, which is why shader layer numbers start at 1.
        /// </summary>
        public void EnsureLayerCount()
        {
            IconAuto = Texture2D.whiteTexture;

            if (Layers == null)
            {
                Layers = new LayerDefinition[0];
            }
            // One slot per layer, capped by the shader, plus slot 0. Example: five layers on
            // L3_Displacement give min(5, 3) + 1 = 4.
            int layerCount = Math.Min(Layers.Length, MetaData[(int)Shader].MaxLayers) + 1;

            // On a terrain with no prototypes only slot 0 is written; the layer slots appear on
            // the next call, which takes the else branch.
            if (m_Terrain.terrainData.splatPrototypes.Length == 0)
            {
                m_Terrain.terrainData.splatPrototypes = new[] 
                {
                    new SplatPrototype
                    {
                        texture = IconAuto,
                    }
                };

            }
            else
            {
                int splatCount = layerCount;

                if (MetaData[(int)Shader].HasAdditiveLayers)
                {
                    // Additive shaders keep existing extra prototypes. Example: two layers on a
                    // terrain with five prototypes give max(3, 5) = 5, so slots 1 and 2 come from
                    // Layers and slots 3 and 4 are kept.
                    splatCount = Math.Max(layerCount, m_Terrain.terrainData.splatPrototypes.Length);
                }

                var splats = new SplatPrototype[splatCount];

                splats[0] = new SplatPrototype
                {
                    texture = IconAuto,
                };
                for (int i = 1; i < splatCount; ++i)
                {
                    // Slots covered by Layers are rebuilt from the layer, and a layer without a
                    // color texture gets the shared gray texture; a slot past Layers.Length only
                    // occurs in the additive case and reuses the terrain's prototype at the same
                    // index.
                    splats[i] = i <= Layers.Length
                        ? new SplatPrototype
                        {
                            texture = Layers[i - 1].ColorTexture != null ? Layers[i - 1].ColorTexture : GetGrayTexture(),
                            normalMap = Layers[i - 1].NormalsTexture,
                        }
                        : m_Terrain.terrainData.splatPrototypes[i];
                }

                // The rebuilt array is assigned back as a whole, and the same array is kept in
                // oldsp.
                m_Terrain.terrainData.splatPrototypes = splats;
                oldsp = splats;
            }
        }

        /// <summary>
        /// Compares two prototype arrays slot by slot on seven fields; arrays of different length
        /// are unequal, and textures and normal maps compare as objects, not by pixels.
        /// </summary>
        public bool SplatPrototypesEquals(SplatPrototype[] arrOne, SplatPrototype[] arrTwo)
        {
            if (arrOne.Length == arrTwo.Length)
            {
                for (int i = 0; i < arrOne.Length; i++)
                {
                    if (arrOne[i].metallic != arrTwo[i].metallic) return false;
                    if (arrOne[i].normalMap != arrTwo[i].normalMap) return false;
                    if (arrOne[i].smoothness != arrTwo[i].smoothness) return false;
                    if (arrOne[i].specular != arrTwo[i].specular) return false;
                    if (arrOne[i].texture != arrTwo[i].texture) return false;
                    if (arrOne[i].tileOffset != arrTwo[i].tileOffset) return false;
                    if (arrOne[i].tileSize != arrTwo[i].tileSize) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pushes all tool settings into the material: it first repeats EnsureInstance and
        /// EnsureLayerCount so the prototype count it reads matches Layers, then sets control maps,
        /// per-layer and global properties, and flushes the terrain.
        /// </summary>
        public void ApplyMaterialProperties()
        {
            // A call made before the terrain is cached only caches it and returns, so nothing is
            // uploaded until the next call.
            if (m_Terrain == null)
            {
                m_Terrain = GetComponent<Terrain>();
                return;
            }
            EnsureInstance();
            EnsureLayerCount();

            if (m_MaterialInstance == null)
            {
                return;
            }

            // Prototype count minus the slot 0 placeholder.
            int layerCount = m_Terrain.terrainData.splatPrototypes.Length - 1;
            // Each alphamap texture holds four splat weights in its RGBA channels; the first
            // covers slot 0 and layers 1 to 3.
            m_MaterialInstance.SetTexture("_Control", m_Terrain.terrainData.alphamapTextures[0]);

            // A fourth layer or more needs the second alphamap. Example: six layers give seven
            // prototypes, so layerCount is 6 and _Control2 is set.
            if (layerCount > 3)
            {
                m_MaterialInstance.SetTexture("_Control2", m_Terrain.terrainData.alphamapTextures[1]);
            }
            // Shader numbers run from 1 to layerCount + 1, so the last pass targets one past the
            // last prototype: it is cleared, or ApplyLayerDefinition rejects it with a warning
            // when Layers holds more entries than the shader allows. Example: three layers on L3
            // fill numbers 1 to 3 and clear 4.
            for (int index = 0; index <= layerCount; index++)
            {
                if (index < Layers.Length)
                {
                    ApplyLayerDefinition(Layers[index], index + 1);
                }
                else
                {
                    ClearLayerDefinition(index + 1);
                }
            }
            

            // Global textures and flags; ColorPaintTexture and ColorOverlay are set even when
            // null.
            m_MaterialInstance.SetTexture("_AddLayers", ColorPaintTexture);
            m_MaterialInstance.SetFloat("_AutoDebug", AutoDebugMode ? 1 : 0);
            m_MaterialInstance.SetTexture("_Noise", ColorOverlay);

            // Tessellation values are uploaded for every shader type, including the additive one
            // whose metadata says it has no tessellation.
            m_MaterialInstance.SetFloat("_TessDistanceMin", Displacement.RangeMin);
            m_MaterialInstance.SetFloat("_TessDistanceMax", Displacement.RangeMax);
            m_MaterialInstance.SetFloat("_TessAmount", Displacement.Tesselation);
            m_MaterialInstance.SetFloat("_DispPower", Displacement.FalloffPower);
            m_MaterialInstance.SetFloat("_DispScale", Displacement.GlobalScale);

            m_Terrain.Flush();
        }

        /// <summary>
        /// Writes one layer into the shader properties for a 1-based number; for example, 2 fills
        /// _Splat2, _Normal2, _SMO2 and the _L2 values.
        /// </summary>
        private void ApplyLayerDefinition(LayerDefinition layer, int index)
        {
            // A number at or past the prototype count has no splat slot, so the layer is skipped
            // with a warning.
            if (index >= m_Terrain.terrainData.splatPrototypes.Length)
            {
                Debug.LogWarning(string.Format("Cannot apply layer {0}: only {1} layers in terrain", index, m_Terrain.terrainData.splatPrototypes.Length));
                return;
            }

            m_MaterialInstance.SetTexture("_Splat" + index, layer.ColorTexture);
            m_MaterialInstance.SetTexture("_Normal" + index, layer.NormalsTexture);
            m_MaterialInstance.SetTexture("_SMO" + index, layer.SMOTexture);

            var ns = "_L" + index;
            // Triplanar layers divide by terrain height. Example: Scale 15 on a terrain 600 high
            // with GlobalScale 1 sends 15 / 600 * 1 = 0.025; without triplanar it sends 15.
            m_MaterialInstance.SetFloat(ns + "Scale", layer.Scale / (layer.UseTriplanarProjection ? m_Terrain.terrainData.size.y : 1) * GlobalScale);
            m_MaterialInstance.SetFloat(ns + "ScaleFar", layer.ScaleFar / (layer.UseTriplanarProjection ? m_Terrain.terrainData.size.y : 1) * GlobalScale);
            m_MaterialInstance.SetFloat(ns + "ScaleMixStart", layer.ScaleMixStart);
            m_MaterialInstance.SetFloat(ns + "ScaleMixEnd", layer.ScaleMixEnd);

            if (layer.UseAuto)
            {
                m_MaterialInstance.SetFloat(ns + "AngleMin", layer.Angle.From);
                m_MaterialInstance.SetFloat(ns + "AngleMax", layer.Angle.To);
                // Smoothing is raised to at least .1, the same value ClearLayerDefinition writes.
                m_MaterialInstance.SetFloat(ns + "AngleSmooth", Mathf.Max(layer.Angle.Smoothing, .1f));

                m_MaterialInstance.SetFloat(ns + "HeightMin", layer.Height.From);
                m_MaterialInstance.SetFloat(ns + "HeightMax", layer.Height.To);
                m_MaterialInstance.SetFloat(ns + "HeightSmooth", Mathf.Max(layer.Height.Smoothing, .1f));
            }
            else
            {
                // Passing false clears only the angle and height ranges; textures stay, and
                // MixAmount is written just below.
                ClearLayerDefinition(index, false);
            }

            m_MaterialInstance.SetFloat(ns + "MixAmount", Mathf.Max(layer.TextureBleed, .001f));
            // The additive shader always gets a heightmask scale of 1, whatever DisplacementScale
            // holds.
            m_MaterialInstance.SetFloat(ns + "HeightmaskScale", Shader == ShaderType.AdditiveWith3AutoLayers ? 1 : layer.DisplacementScale);
            m_MaterialInstance.SetFloat(ns + "Roughness", layer.Roughness);

            m_MaterialInstance.SetColor(ns + "Specular", layer.Specular);

            m_MaterialInstance.SetFloat(ns + "TriPlanar", layer.UseTriplanarProjection ? 1 : 0);

            // Example: OverlayScale 1 with OverlayScaleMultiplier 1 sends 1 * 1 / 100 = 0.01.
            m_MaterialInstance.SetFloat(ns + "NoiseScale", layer.OverlayScale * OverlayScaleMultiplier / 100);
            m_MaterialInstance.SetFloat(ns + "NoiseAmount", layer.OverlayStrength);
        }

        /// <summary>
        /// Resets a 1-based layer number: both ranges become -1..-1 with .1 smoothing, and with
        /// alsoTextures the three textures are removed and MixAmount drops to its .001 floor.
        /// </summary>
        private void ClearLayerDefinition(int index, bool alsoTextures = true)
        {
            var ns = "_L" + index;
            m_MaterialInstance.SetFloat(ns + "AngleMin", -1);
            m_MaterialInstance.SetFloat(ns + "AngleMax", -1);
            m_MaterialInstance.SetFloat(ns + "AngleSmooth", .1f);

            m_MaterialInstance.SetFloat(ns + "HeightMin", -1);
            m_MaterialInstance.SetFloat(ns + "HeightMax", -1);
            m_MaterialInstance.SetFloat(ns + "HeightSmooth", .1f);

            if (alsoTextures)
            {
                m_MaterialInstance.SetFloat(ns + "MixAmount", .001f);

                m_MaterialInstance.SetTexture("_Splat" + index, null);
                m_MaterialInstance.SetTexture("_Normal" + index, null);
                m_MaterialInstance.SetTexture("_SMO" + index, null);
            }
        }

        /// <summary>
        /// Takes a 0-based index into Layers, unlike the 1-based shader numbers; returns null past
        /// the end.
        /// </summary>
        public LayerDefinition GetLayer(int index)
        {
            return index < Layers.Length ? Layers[index] : null;
        }

        /// <summary>
        /// Shared 1x1 gray texture, made on first request and made again if Unity has destroyed it,
        /// since the null check uses Unity's object comparison.
        /// </summary>
        static Texture2D s_GrayTexture;
        public static Texture2D GetGrayTexture()
        {
            if (s_GrayTexture != null)
            {
                return s_GrayTexture;
            }

            s_GrayTexture = new Texture2D(1, 1);
            s_GrayTexture.SetPixel(0, 0, Color.gray);
            s_GrayTexture.Apply();

            return s_GrayTexture;
        }

        /// <summary>
        /// Publishes the paint texture (gray when none is set), terrain position and terrain size
        /// as global shader values; m_Terrain must already be cached by Start or OnValidate.
        /// </summary>
        public void SetGrassShaderPropertiesGlobal()
        {
            UnityEngine.Shader.SetGlobalTexture("_LAM_ColoringLayer", ColorPaintTexture != null ? ColorPaintTexture : GetGrayTexture());
            UnityEngine.Shader.SetGlobalVector("_LAM_TerrainWorldPosition", transform.position);
            UnityEngine.Shader.SetGlobalVector("_LAM_TerrainSize", m_Terrain.terrainData.size);
        }
    }
}
