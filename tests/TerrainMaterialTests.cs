/*
 * Exercises the LAM terrain tool and its companion components: the custom material and splat
 * layers the tool sets up on its first frame, splat handling in OnValidate, the terrain colouring
 * exposed as shader globals and per-mesh property blocks, quality levels that retune grass, and
 * the wind and cull-distance globals. Tool and Quality build scenes that several tests reuse. Tool
 * returns an unstarted terrain with six painted splats and four layer definitions. Quality returns
 * painted foliage with grass on layer 8 and three quality entries. Tests then advance frames and
 * read back material values, shader globals, camera cull distances and drawn GUI text.
 */
using System.Linq;
using NorvoLor.LAM;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Shading = NorvoLor.LAM.LAMTerrainTool.ShaderType;

/// <summary>The terrain material and its props on meshes, quality levels, wind and layer cull distances.</summary>
public class TerrainMaterialTests : EngineTest
{
    /// <summary>
    /// 1×1 textures whose names let assertions tell them apart.
    /// </summary>
    static Texture2D Tex(string name) { return new Texture2D(1, 1) { name = name }; }

    /// <summary>The terrain scene with six hand-painted splats and a tool of four layers, before its first frame.</summary>
    static LAMTerrainTool Tool(Shading shader)
    {
        // Passing the tool type puts a LAMTerrainTool on the terrain object, which is fetched
        // below.
        var terrain = TerrainScene.Build(typeof(LAMTerrainTool)).GetComponent<Terrain>();
        terrain.terrainData.splatPrototypes = Enumerable.Range(0, 6).Select(i => new SplatPrototype { texture = Tex("hand" + i) }).ToArray();
        var tool = terrain.GetComponent<LAMTerrainTool>();
        tool.Shader = shader;
        // A GlobalScale of 2 doubles the layer scales, which shows in the expected _L1Scale and
        // _L2Scale values.
        tool.GlobalScale = 2;
        // Only the first layer sets a texture, triplanar mapping, displacement and an angle band;
        // the second only turns off auto, and the last two keep their defaults.
        tool.Layers = new[]
        {
            new LAMTerrainTool.LayerDefinition { ColorTexture = Tex("sand"), UseTriplanarProjection = true, DisplacementScale = .3f, Angle = new TrapezoidCurve { From = 10, To = 40 } },
            new LAMTerrainTool.LayerDefinition { UseAuto = false },
            new LAMTerrainTool.LayerDefinition(),
            new LAMTerrainTool.LayerDefinition(),
        };
        return tool;
    }

    [Theory]
    [InlineData(Shading.AdditiveWith3AutoLayers, 6)]
    [InlineData(Shading.DisplacementWith3Layers, 4)]
    [InlineData(Shading.DisplacementWith6Layers, 5)]
    public void StartGivesTheTerrainTheLamMaterialAndLayers(Shading shader, int splatCount)
    {
        // The splat count depends on the shader: 6 for additive, 4 for three displacement layers
        // and 5 for six.
        var tool = Tool(shader);
        Engine.Frame();

        var terrain = tool.GetComponent<Terrain>();
        var data = terrain.terrainData;
        var material = terrain.materialTemplate;
        Assert.Equal(Terrain.MaterialType.Custom, terrain.materialType);
        Assert.Equal(LAMTerrainTool.MetaData[(int)shader].ShaderName, material.shader.name);
        // The placeholder, the layers up to the shader's count; the additive shader keeps the hand-painted rest.
        var splats = data.splatPrototypes;
        Assert.Equal(splatCount, splats.Length);
        // The first splat is the white texture and the layer with a texture follows it; a layer
        // without one gets the shared gray texture, and only the additive shader keeps "hand5" at
        // the end.
        Assert.Same(Texture2D.whiteTexture, splats[0].texture);
        Assert.Equal("sand", splats[1].texture.name);
        Assert.Same(LAMTerrainTool.GetGrayTexture(), splats[2].texture);
        Assert.Equal(shader == Shading.AdditiveWith3AutoLayers, splats.Last().texture.name == "hand5");
        Assert.Same(data.alphamapTextures[0], material.GetTexture("_Control"));
        // A second control map is bound only when there are more than four splats.
        Assert.Same(splatCount > 4 ? data.alphamapTextures[1] : null, material.GetTexture("_Control2"));
        // Triplanar scale is per unit of terrain height (10).
        Assert.Equal(15 / 10f * 2, material.GetFloat("_L1Scale"));
        // The second layer is not triplanar, so its scale of 30 is not divided by the terrain
        // height.
        Assert.Equal(30, material.GetFloat("_L2Scale"));
        // The first layer's angle band 10 to 40 comes through with a smoothing of .1; the second
        // layer, with auto turned off, reports -1 as its minimum.
        Assert.Equal(new[] { 10, 40, .1f }, new[] { material.GetFloat("_L1AngleMin"), material.GetFloat("_L1AngleMax"), material.GetFloat("_L1AngleSmooth") });
        Assert.Equal(-1, material.GetFloat("_L2AngleMin"));
        // The additive shader reports a height-mask scale of 1; the displacement shaders take the
        // layer's DisplacementScale of .3.
        Assert.Equal(shader == Shading.AdditiveWith3AutoLayers ? 1 : .3f, material.GetFloat("_L1HeightmaskScale"));
    }

    [Fact]
    public void ValidateNeedsATerrainAndComparesSplatListsByField()
    {
        // With no terrain on the object, OnValidate logs the error and sets nothing.
        new GameObject("no terrain", typeof(LAMTerrainTool)).SendMessage("OnValidate");
        Assert.Contains(Log, l => l.Type == LogType.Error && l.Text == "LAMTerrainTool must be attached to valid terrain object");

        var tool = Tool(Shading.DisplacementWith3Layers);
        var data = tool.GetComponent<Terrain>().terrainData;
        // After the splats are emptied, the first OnValidate leaves a single splat and a second
        // one fills the list to the four layers.
        data.splatPrototypes = new SplatPrototype[0];
        tool.SendMessage("OnValidate");
        Assert.Single(data.splatPrototypes);
        tool.SendMessage("OnValidate");
        Assert.Equal(4, data.splatPrototypes.Length);

        var splats = data.splatPrototypes;
        // Lists are compared with tool.oldsp entry by entry: a shorter list, or a single changed
        // tileSize, makes them unequal.
        Assert.True(tool.SplatPrototypesEquals(splats, tool.oldsp));
        Assert.False(tool.SplatPrototypesEquals(splats.Take(3).ToArray(), tool.oldsp));
        splats[3].tileSize = Vector2.one;
        Assert.False(tool.SplatPrototypesEquals(splats, tool.oldsp));
    }

    [Fact]
    public void GrassGlobalsComeFromTheTool()
    {
        var tool = Tool(Shading.AdditiveWith3AutoLayers);
        tool.transform.position = new Vector3(5, 0, 7);
        Engine.Frame();

        // With no paint texture set, the coloring layer global is the shared gray texture, and
        // that texture's pixel is mid-gray 128.
        tool.SetGrassShaderPropertiesGlobal();
        Assert.Same(LAMTerrainTool.GetGrayTexture(), Shader.GetGlobalTexture("_LAM_ColoringLayer"));
        Assert.Equal(new Color32(128, 128, 128, 255), (Color32)LAMTerrainTool.GetGrayTexture().GetPixel(0, 0));
        // The position is published as a Vector4 with w = 0; the size 100 × 10 × 100 is that of
        // the scene's terrain.
        Assert.Equal(new Vector4(5, 0, 7, 0), Shader.GetGlobalVector("_LAM_TerrainWorldPosition"));
        Assert.Equal(new Vector4(100, 10, 100, 0), Shader.GetGlobalVector("_LAM_TerrainSize"));
        tool.ColorPaintTexture = Tex("paint");
        tool.SetGrassShaderPropertiesGlobal();
        Assert.Same(tool.ColorPaintTexture, Shader.GetGlobalTexture("_LAM_ColoringLayer"));
    }

    [Fact]
    public void MeshesUnderTheTerrainGetItsColouringInTheirPropertyBlock()
    {
        var tool = Tool(Shading.AdditiveWith3AutoLayers);
        tool.transform.position = new Vector3(5, 0, 7);
        // Each call adds a mesh with the copier under the given parent, runs one frame so the
        // copier can act, then reads its property block back.
        System.Func<Transform, MaterialPropertyBlock> props = parent =>
        {
            var mesh = new GameObject("rock", typeof(MeshRenderer), typeof(LAMCopyTerrainMaterialProps));
            mesh.transform.SetParent(parent, false);
            Engine.Frame();
            var block = new MaterialPropertyBlock();
            mesh.GetComponent<Renderer>().GetPropertyBlock(block);
            return block;
        };

        // The block carries the same coloring texture, position and size that the globals carry.
        var set = props(tool.transform);
        Assert.Same(LAMTerrainTool.GetGrayTexture(), set.GetTexture("_LAM_ColoringLayer"));
        Assert.Equal(new Vector4(5, 0, 7, 0), set.GetVector("_LAM_TerrainWorldPosition"));
        Assert.Equal(new Vector4(100, 10, 100, 0), set.GetVector("_LAM_TerrainSize"));
        tool.ColorPaintTexture = Tex("paint");
        Assert.Same(tool.ColorPaintTexture, props(tool.transform).GetTexture("_LAM_ColoringLayer"));

        // No terrain above, or a terrain without the tool: nothing set; no renderer: nothing done.
        Assert.Null(props(null).GetTexture("_LAM_ColoringLayer"));
        Assert.Null(props(new GameObject("bare terrain", typeof(Terrain)).transform).GetTexture("_LAM_ColoringLayer"));
        // A copier without a renderer must get through a frame without throwing.
        new GameObject("no renderer", typeof(LAMCopyTerrainMaterialProps)).transform.SetParent(tool.transform, false);
        Engine.Frame();
        Assert.DoesNotContain(Log, l => l.Type == LogType.Exception);
    }

    /// <summary>
    /// Builds a QualityLevelData entry from its five fields, in the order of its parameters.
    /// </summary>
    static LAMQualitySettings.QualityLevelData Level(int quality, bool noShadows, float distance, float density, bool noTesselation)
    {
        return new LAMQualitySettings.QualityLevelData { QualityLevel = quality, DisableGrassShadows = noShadows, GrassDrawDistance = distance, GrassDensityMultiplier = density, DisableTerrainTesselation = noTesselation };
    }

    /// <summary>
    /// The painted terrain scene in play, its grass (updated at runtime) on layer 8 fading from 40 to 80,
    /// and quality levels for that layer: Unity 1, all off, 40 m, half density; Unity 4, all on, 50 m;
    /// Unity 2, as Unity 4 without shadows and tesselation.
    /// </summary>
    static LAMQualitySettings Quality(out LAMBatchedFoliage foliage)
    {
        foliage = TerrainScene.Build();
        TerrainScene.PaintAll(foliage, 0, 1);
        var grass = foliage.Types[0];
        // Grass patches are put on layer 8, the layer that the quality mask below selects, and are
        // set to update at runtime.
        grass.PatchPrefab.gameObject.layer = 8;
        grass.Definition.UpdateAtRuntime = true;
        // A fade of 40 to 80 gives the 1:2 start-to-end ratio that later fades keep.
        Fade(foliage).SetFloat("_FadeStart", 40);
        Fade(foliage).SetFloat("_FadeEnd", 80);
        var quality = new GameObject("Quality").AddComponent<LAMQualitySettings>();
        // The bit mask selects layer 8 only.
        quality.GrassLayers = 1 << 8;
        quality.Levels = new[] { Level(1, true, 40, .5f, true), Level(4, false, 50, 1, false), Level(2, true, 50, 1, true) };
        return quality;
    }

    static Material Fade(LAMBatchedFoliage foliage) { return foliage.Types[0].PatchPrefab.GetComponent<Renderer>().sharedMaterial; }

    [Fact]
    public void StartAppliesTheLevelNearestUnitysAndTheFoliageKeepsTheFadeBehindTheDrawDistance()
    {
        var quality = Quality(out var foliage);
        var camera = Camera.main;
        camera.farClipPlane = 500;
        // The keyword is enabled beforehand so the test can see level 4 clear it.
        Shader.EnableKeyword("LAM_DISABLE_TESSELATION");

        Engine.Frame();

        // Unity starts on level 5: the nearest entry is Unity 4, applied in full.
        Assert.Equal(1, quality.CurrentLevel);
        // Index 1 holds Unity level 4, so Unity is switched to 4 and tessellation is enabled
        // again.
        Assert.Equal(4, QualitySettings.GetQualityLevel());
        Assert.False(Shader.IsKeywordEnabled("LAM_DISABLE_TESSELATION"));
        Assert.Equal(50, foliage.GrassRebuildDistance);
        Engine.Frame();
        // On the next frame, all 32 layers cull at the 500 far plane except grass layer 8, which
        // culls at the 50 m draw distance.
        var distances = Enumerable.Repeat(500f, 32).ToArray();
        distances[8] = 50;
        Assert.Equal(distances, camera.layerCullDistances);
        // The foliage's frames end the fade 20 m short of its distance, keeping the start to end ratio.
        Assert.Equal(new[] { 15f, 30 }, new[] { Fade(foliage).GetFloat("_FadeStart"), Fade(foliage).GetFloat("_FadeEnd") });
        // With a distance of 50 the fade ends at 50 - 20 = 30 and starts at half that, 15; with
        // 120 it ends at 100 and starts at 50.
        foliage.GrassRebuildDistance = 120;
        Engine.Frame();
        Assert.Equal(new[] { 50f, 100 }, new[] { Fade(foliage).GetFloat("_FadeStart"), Fade(foliage).GetFloat("_FadeEnd") });
        // A hand-set start of 7 is not rewritten on the next frame while GrassRebuildDistance
        // stays the same.
        Fade(foliage).SetFloat("_FadeStart", 7);
        Engine.Frame();
        Assert.Equal(7, Fade(foliage).GetFloat("_FadeStart"));
    }

    [Fact]
    public void MatchingLevelPrefersTheHigherOnTiesAndTheLaterOfEqualHigherOnes()
    {
        var quality = new GameObject("Quality").AddComponent<LAMQualitySettings>();
        // Against levels 3, 1, 3, 1: a query of 2 is 1 away from both 3 and 1 and gets index 2, a
        // query of 1 gets index 3, a query of 5 above every level gets index 0, and an empty list
        // gives -1.
        quality.Levels = new[] { 3, 1, 3, 1 }.Select(q => Level(q, false, 0, 1, false)).ToArray();
        Assert.Equal(new[] { 2, 3, 0 }, new[] { quality.GetMatchingLevel(2), quality.GetMatchingLevel(1), quality.GetMatchingLevel(5) });
        quality.Levels = new LAMQualitySettings.QualityLevelData[0];
        Assert.Equal(-1, quality.GetMatchingLevel(2));
    }

    [Fact]
    public void SetLevelChangesGrassShadowsDensityDistanceAndTesselation()
    {
        var quality = Quality(out var foliage);
        // One second of play builds the grass patches; the bushes on foliage type 1 are counted
        // for comparison later.
        Engine.Run(1f);
        var grass = foliage.Types[0];
        var patches = grass.PatchesHolder.LAMPatches.ToList();
        var renderers = patches.SelectMany(p => p.DetailPatches).ToList();
        int bushes = TerrainScene.Patches(foliage, 1);
        // At full density each grass patch holds 8 renderers.
        Assert.Equal(8, patches[0].DetailPatches.Length);
        Assert.Contains(renderers, r => r.shadowCastingMode == ShadowCastingMode.On);

        // Level 2 turns shadows off on the existing renderers without rebuilding the patch list,
        // and it disables tessellation.
        quality.SetLevel(2);
        Assert.All(renderers, r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
        Assert.Equal(patches, grass.PatchesHolder.LAMPatches);
        Assert.True(Shader.IsKeywordEnabled("LAM_DISABLE_TESSELATION"));

        // Index 0 is Unity level 1 with half density, so the grass is cleared for a rebuild while
        // the bushes, which are not on layer 8, stay.
        quality.SetLevel(0);
        Assert.Equal(0, quality.CurrentLevel);
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        // The density change clears the grass for a rebuild; bushes are not on the grass layer.
        Assert.Equal(0, TerrainScene.Patches(foliage, 0));
        Assert.Equal(bushes, TerrainScene.Patches(foliage, 1));
        Assert.Equal(40, foliage.GrassRebuildDistance);
        Assert.Equal(40, Camera.main.layerCullDistances[8]);
        // Right after SetLevel the fade runs from 20 to 40, its end at the 40 m distance and its
        // start keeping the 1:2 ratio.
        Assert.Equal(new[] { 20f, 40 }, new[] { Fade(foliage).GetFloat("_FadeStart"), Fade(foliage).GetFloat("_FadeEnd") });
        Engine.Run(1f);
        Assert.NotEmpty(grass.PatchesHolder.LAMPatches);
        // The rebuilt patches hold 4 renderers each, half of the earlier 8.
        Assert.All(grass.PatchesHolder.LAMPatches, p => Assert.Equal(4, p.DetailPatches.Length));
        // Level 0 has no grass shadows in any band, also after the camera moves.
        Camera.main.transform.position = new Vector3(52, 20, 10);
        Engine.Run(1f);
        // Moving the camera builds new patches; Where(p => p) skips patches that have been
        // destroyed, and every renderer left must still cast no shadow.
        Assert.All(grass.PatchesHolder.LAMPatches.Where(p => p).SelectMany(p => p.DetailPatches), r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
    }

    [Fact]
    public void GuiListsLevelsSwitchesOnClickShowsWorstFpsAndHidesOnTab()
    {
        var quality = Quality(out _);
        quality.ShowGui = true;
        // After 0.2 s the GUI shows its hint, its title, each level index with the current one
        // marked ">> <<", and the frame rate.
        Engine.Run(.2f);
        Assert.Equal(new[] { "Press TAB to hide", "Select quality level", "0", ">> 1 <<", "2", "FPS: 60" }, GUILayout.Drawn.Select(d => d.Text));

        // Clicking "2" switches the level on the next frame; the FPS line then shows 10, since the
        // slowest frame took 0.1 s.
        GUILayout.Click("2");
        Engine.Frame(.1f);
        Assert.Equal(2, quality.CurrentLevel);
        Engine.Frame();
        Assert.Equal(new[] { "0", "1", ">> 2 <<", "FPS: 10" }, GUILayout.Drawn.Skip(2).Select(d => d.Text));

        // One Tab hides the GUI. After a second Tab the GUI is still hidden on that frame, and all
        // six items are drawn again on the frame after.
        Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.Tab };
        Engine.Run(.05f);
        Assert.Empty(GUILayout.Drawn);
        Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.Tab };
        Engine.Frame();
        Assert.Empty(GUILayout.Drawn);
        Engine.Frame();
        Assert.Equal(6, GUILayout.Drawn.Count);
    }

    [Fact]
    public void WindFollowsItsObjectsForwardAndZeroCullDistancesBecomeTheFarPlane()
    {
        var wind = new GameObject("Wind").AddComponent<LAMWind>();
        // A 90 degree yaw turns the wind's forward to +X, so a strength of 2 is published as (2,
        // 0, 0); the wave strength and frequency become the flutter strength and speed.
        wind.transform.rotation = Quaternion.Euler(0, 90, 0);
        wind.WindStrength = 2;
        wind.WaveStrength = 3;
        wind.WaveFrequency = 4;
        var camera = TerrainScene.MainCamera(Vector3.zero);
        camera.farClipPlane = 300;
        // Only layer 3 is given a distance (40); every layer left at zero takes the 300 far plane.
        camera.gameObject.AddComponent<SetLayerCullDistances>().LayerDistances[3] = 40;

        Engine.Frame();

        Assert.True(((Vector3)Shader.GetGlobalVector("_WindStrength") - new Vector3(2, 0, 0)).magnitude < 1e-4f);
        Assert.Equal(new[] { 3f, 4 }, new[] { Shader.GetGlobalFloat("_WindFlutterStrength"), Shader.GetGlobalFloat("_WindFlutterSpeed") });
        var distances = Enumerable.Repeat(300f, 32).ToArray();
        distances[3] = 40;
        Assert.Equal(distances, camera.layerCullDistances);
    }
}
