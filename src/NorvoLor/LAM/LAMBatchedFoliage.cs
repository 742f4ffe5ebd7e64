using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Math = System.Math;
using System.Linq;
using NorvoLor.LAM.Constants;
using UnityEngine.Serialization;

namespace NorvoLor.LAM
{
	/// <summary>
	/// MonoBehavior for the NorvoLor LAM plugin
	/// </summary>
	[ExecuteInEditMode]
	public class LAMBatchedFoliage : MonoBehaviour
	{
		/// <summary>
		/// Definition of single Foliage Type w/definition
		/// </summary>
		[Serializable]
		public class FoliageType
		{
			public LAMFoliageDefinition Definition;

			#region Cached Values

			/// <summary> Convenience cache for the result of `IsDefinition` evaluation </summary>
			private bool? _IsDefinitionCache = null;

			#endregion

			#region Internal Values
			public LAMBatchedFoliage_PatchesHolder PatchesHolder;

			[NonSerialized]
			public bool ForceDisableShadows = false;

			[NonSerialized]
			public float OverrideCullDistance;

			[NonSerialized]
			public float DensityAdjustment = 1.0f;

			#endregion

			#region Convenience fields

			/// <summary>
			/// Is the definition of type `LAMFoliageDefinition` assigned. Re-evaluated (implicitly) only once per type serialization.
			/// </summary>
			private bool IsDefinition
			{
				get
				{
					// Cache the expression after first evaluation.
					if (_IsDefinitionCache == null)
						_IsDefinitionCache = Definition != null;

					return _IsDefinitionCache.Value;
				}
			}

			/// <summary>
			/// Names of the foliage type from assigned definition or a `-none-` string.
			/// </summary>
			public string Name { get { return IsDefinition ? Definition.name : "-none-"; } }

			/// <summary>
			/// Returns definition value or a `null`.
			/// </summary>
			public MeshFilter PatchPrefab { get { return IsDefinition ? Definition.PatchPrefab : null; } }

			/// <summary>
			/// Returns definition value or a `null`.
			/// </summary>
			public GameObject InstancePrefab { get { return IsDefinition ? Definition.InstancePrefab : null; } }

			/// <summary>
			/// Returns definition value or a `1f`.
			/// </summary>
			public float MinDistance { get { return IsDefinition ? Definition.MinDistance : 1f; } }

			/// <summary>
			/// Returns definition value or a `0f`.
			/// </summary>
			public float RotateToNormal { get { return IsDefinition ? Definition.RotateToNormal : 0f; } }

			/// <summary>
			/// Returns definition value or a `false`.
			/// </summary>
			public bool RandomRotation { get { return IsDefinition ? Definition.RandomRotation : false; } }

			/// <summary>
			/// Returns definition value or a `new MinMax()`.
			/// </summary>
			public MinMax ScaleVariation { get { return IsDefinition ? Definition.ScaleVariation : new MinMax(); } }

			/// <summary>
			/// Returns definition value or a `Vector3.zero`.
			/// </summary>
			public Vector3 AdditionalRotation { get { return IsDefinition ? Definition.AdditionalRotation : Vector3.zero; } }

			/// <summary>
			/// Returns definition value or a `Vector3.zero`.
			/// </summary>
			public Vector3 AdditionalOffset { get { return IsDefinition ? Definition.AdditionalOffset : Vector3.zero; } }

			/// <summary>
			/// Returns definition value or a `0`.
			/// </summary>
			public int MaxPerPatch { get { return IsDefinition ? Definition.MaxPerPatch : 0; } }

			/// <summary>
			/// Returns definition value or a `false`.
			/// </summary>
			public bool MergeGeometry { get { return IsDefinition ? Definition.MergeGeometry : false; } }

			/// <summary>
			/// Returns a patch type or a `PatchType.DynamicPatch`.
			/// </summary>
			public PatchType PatchType { get { return IsDefinition ? Definition.PatchType : PatchType.DynamicPatch; } }

			/// <summary>
			/// Returns definition value or a `false`.
			/// </summary>
			public bool UpdateAtRuntime { get { return IsDefinition ? Definition.UpdateAtRuntime : false; } }

			/// <summary>
			/// Returns definition value or a `false`.
			/// </summary>
			public bool RuntimeCulling { get { return IsDefinition ? Definition.RuntimeCulling : false; } }

			/// <summary>
			/// Returns definition value or a `0f`.
			/// </summary>
			public float ShadowCullDistance { get { return IsDefinition ? Definition.ShadowCullDistance : 0f; } }

			/// <summary>
			/// Returns definition value or a `0f`.
			/// </summary>
			public float CullDistance { get { return IsDefinition ? Definition.CullDistance : 0f; } }

			/// <summary>
			/// Returns a definition mesh or `null`.
			/// </summary>
			public Mesh Mesh { get { return IsDefinition ? Definition.Mesh : null; } }
			#endregion
		}

        public int RandomSeed;

        /// <summary>
        /// Patch Size of all LAM Patches
        /// </summary>
        [HideInInspector]
        public int PatchesResolution = 16;

        #region Public properties

        /// <summary>
        /// Reference to our data holder
        /// </summary>
        [HideInInspector]
		public LAMBatchedFoliage_TypeDataHolder DataHolder = null;

		[RangeAttribute(5f, 25f)]
        public float RuntimeFrameBudget = 16;

		[HideInInspector]
		public int MaxDetailResolution;

		[HideInInspector]
		public float TerrainHeigth;

		[HideInInspector]
		public float GrassRebuildDistance = 80f;

		[HideInInspector]
		public float RuntimeRebuildDistance = 80f;

		public float MeshScaleMultiplier = 1f;

		[RangeAttribute(0f, 1f)]
		public float RuntimeDensityMultiplier = 1f;

		[HideInInspector]
		public float PatchesMultiplier;

		[HideInInspector]
		[FormerlySerializedAs("Layers")]
		public FoliageType[] Types = new FoliageType[0];

		[HideInInspector]
		public float TerrainPatchesRatio = 0.002f;

		[HideInInspector]
		public float DefaultDetailResolution = 1024f;

		[HideInInspector]
		public float DefaultPatchesResolution = 16f;

		#endregion

		#region Private Properties

		private LAMDetailsAutoPainter m_AutoPainter;

		private Terrain m_Terrain;

		private Camera m_Spectator;

		private GameObject m_GrassPatcher;

		/// <summary>
		/// One bit mask per patch cell: bit i set means foliage type i must be rebuilt in that
		/// cell. Indexed [x, y] with patchIndex = x * PatchesResolution + y.
		/// </summary>
		private long[,] m_PatchesValidity;

		/// <summary>
		/// Patch indices built at runtime per patch type, kept so that patches falling out of range
		/// can be found and destroyed later. No duplicates are added.
		/// </summary>
		private List<int> m_GrassListPatch = new List<int>();
		private List<int> m_DynamicListPatch = new List<int>();

		private BatchUpdateJob m_Updater;

		/// <summary>
		/// Zero means no update routine is running; UpdateTypesSync and UpdateTypesRoutine raise it
		/// and reset it on completion. DoUpdate skips its work while it is above zero.
		/// </summary>
		private int m_CurrentUpdateRoutineVersion = 0;

		/// <summary>
		/// Only set by RunDestroy; per-frame building stays off until RunDestroy has run with
		/// destroyAll false.
		/// </summary>
		private bool isRebuild = false;

        #endregion

		private GameObject GetPatchObject(int patchIndex, FoliageType type)
		{
			if (!type.PatchesHolder)
				return null;
			// Out-of-range indices return null, which covers a holder sized for an older
			// PatchesResolution.
			if (type.PatchesHolder.PatchObjects == null || type.PatchesHolder.PatchObjects.Length == 0 || type.PatchesHolder.PatchObjects.Length <= patchIndex)
				return null;
			return type.PatchesHolder.PatchObjects[patchIndex];
		}

		public bool ClearPatch(int patchIndex, FoliageType type, bool alsoDestroyPatch)
		{
			var obj = GetPatchObject(patchIndex, type);
			if (obj)
			{
				// Grass patches keep their object unless alsoDestroyPatch is set, so a plain clear
				// leaves grass untouched; other types lose their mesh and children.
				if (type.PatchType == PatchType.GrassPatch)
				{
					if (alsoDestroyPatch)
					{
						// Deregister the culling component before destroying the object so the
						// holder keeps no reference to it.
						type.PatchesHolder.RemoveLAMPatch(obj.GetComponent<PatchCulling>());
						// Destroy is deferred and not allowed outside play mode, so edit mode
						// needs DestroyImmediate.
						if (!Application.isPlaying)
						{
							DestroyImmediate(obj);
						}
						else
						{
							Destroy(obj);
						}
						// Clearing the slot lets ResetPatchObject recreate the patch on the next
						// build.
						type.PatchesHolder.PatchObjects[patchIndex] = null;
					}
				}
				else
				{
					if (type.Mesh)
					{
						if (!Application.isPlaying)
						{
							DestroyImmediate(obj.GetComponent<MeshFilter>().sharedMesh);
						}
						else
						{
							Destroy(obj.GetComponent<MeshFilter>().sharedMesh);
						}
					}

					if (alsoDestroyPatch)
					{
						if (!Application.isPlaying)
						{
							DestroyImmediate(obj);
						}
						else
						{
							Destroy(obj);
						}
						type.PatchesHolder.PatchObjects[patchIndex] = null;
					}
					else
					{
						var tr = obj.transform;
						if (!Application.isPlaying)
						{
							// Children are removed from the last index down; DestroyImmediate
							// detaches each at once so the count shrinks.
							while (tr.childCount > 0)
								DestroyImmediate(tr.GetChild(tr.childCount - 1).gameObject);
						}
						else
						{
							// Destroy is deferred and the count does not shrink, so each child is
							// destroyed once.
							for (int i = tr.childCount - 1; i >= 0; i--)
								Destroy(tr.GetChild(i).gameObject);
						}
					}
				}
				return true;
			}
			return false;
		}

		private void Awake()
		{
			// A single shared object, found by name, parents the non-static foliage of every
			// terrain instance.
			m_GrassPatcher = GameObject.Find("GrassPatcher");

			if (!m_GrassPatcher)
			{
				m_GrassPatcher = new GameObject();
				m_GrassPatcher.name = "GrassPatcher";

				m_GrassPatcher.transform.position = transform.position;
				m_GrassPatcher.transform.rotation = transform.rotation;
				m_GrassPatcher.transform.localScale = transform.localScale;

				// Hidden and read-only so it does not clutter the hierarchy or get edited by hand.
				m_GrassPatcher.hideFlags = m_GrassPatcher.hideFlags | HideFlags.HideInHierarchy | HideFlags.NotEditable;
			}

			m_Terrain = GetComponent<Terrain>();

			// Without a terrain, data arrays and validity cannot be sized, so initialization stops
			// here.
			if (!m_Terrain)
			{
				return;
			}

			m_AutoPainter = GetComponent<LAMDetailsAutoPainter>();

			MaxDetailResolution = m_Terrain.terrainData.detailResolution;
			TerrainHeigth = m_Terrain.terrainData.size.z;

            if (RandomSeed == 0)
            {
                // A zero seed is read as unset and replaced once; a nonzero stored seed is kept so
                // placement repeats between sessions.
                RandomSeed = UnityEngine.Random.Range(0, Int32.MaxValue);
            }

			RecreateDataArrays();
			// Marks every non-static type as needing a rebuild in every cell.
			RecreatePatchesValidity();
		}

		private void Start()
		{
			// Starts from an empty state: drops all non-static patch objects and enables runtime
			// rebuilding.
			RunDestroy();
		}

		/// <summary>
		/// Copies existing data from another data holder to the current terrain object
		/// </summary>
		/// <param name="otherData"></param>
		public void CopyData(LAMBatchedFoliage_TypeDataHolder otherData)
		{
			if (DataHolder == null)
				RecreateDataArrays();
			// Copy only when the two detail maps have the same cell count; otherwise data is left
			// unchanged.
			if (DataHolder.Data.Length == otherData.Data.Length)
			{
				Array.Copy(otherData.Data, DataHolder.Data, DataHolder.Data.Length);
			}
			else
			{
				Debug.LogWarning("Cannot copy data: incompatible resolutions", this);
			}
		}

		/// <summary>
		/// (Re)crate data arrays if invalidated by changes in resolution or terrain object
		/// </summary>
		private void RecreateDataArrays(bool fromValidate = false)
		{
			m_Terrain = GetComponent<Terrain>();
			if (!m_Terrain || !m_Terrain.terrainData)
			{
				Debug.LogError("LAMBatchedFoliage must be attached to valid terrain object", this);
				return;
			}

			if (DataHolder == null)
			{
				DataHolder = ScriptableObject.CreateInstance<LAMBatchedFoliage_TypeDataHolder>();
				DataHolder.name = "Batched foliage data";
			}

			// One long per detail cell, so each cell can hold flags for at most 64 types. Resized
			// data starts all zero, dropping painted data.
			if (DataHolder.Data == null || DataHolder.Data.Length != m_Terrain.terrainData.detailWidth * m_Terrain.terrainData.detailHeight)
			{
				DataHolder.Data = new long[m_Terrain.terrainData.detailWidth * m_Terrain.terrainData.detailHeight];
			}
			// A changed patch resolution invalidates every holder sized for the old grid, so those
			// holders are destroyed and rebuilt on demand.
			if (m_PatchesValidity == null || m_PatchesValidity.GetLength(0) != PatchesResolution)
			{ 
				RecreatePatchesValidity(true);
				for (int i = 0; i < Types.Length; i++)
				{
					if (Types[i].PatchesHolder && Types[i].PatchesHolder.PatchObjects.Length != PatchesResolution * PatchesResolution)
					{
						DestroyImmediate(Types[i].PatchesHolder.gameObject);
						if (Types[i].PatchesHolder.FoliageHolder)
							DestroyImmediate(Types[i].PatchesHolder.FoliageHolder.gameObject);
					}
				}
			}
		}

		/// <summary>
		/// Create a patches validity array and fill it with initial values
		/// </summary>
		private void RecreatePatchesValidity(bool newResolution = false)
		{
			if (newResolution)
			{
				m_PatchesValidity = new long[PatchesResolution, PatchesResolution];
			}

			long invalid = 0;
			for (int i = 0; i < Types.Length; i++)
			{
				// Static patch types are never flagged here; they must be built explicitly.
				if (Types[i].PatchType != PatchType.StaticPatch)
					invalid |= (1L << i);
			}

			for (int x = 0; x < PatchesResolution; x++)
				for (int y = 0; y < PatchesResolution; y++)
				{
					{
						m_PatchesValidity[x, y] = invalid;
					}
				}
		}

		private void CheckUpdatesOverlap()
		{
			// A running routine is cancelled before the version bump, so its version check makes
			// it stop at its next yield.
			if (m_CurrentUpdateRoutineVersion > 0)
			{
				Debug.LogWarning("UpdateTypes called while another update is in progress. Cancelling previous update.");
				CancelPendingRebuild();
			}
			else if (enabled && Application.isPlaying)
			{
				CancelPendingRebuild();
			}
			m_CurrentUpdateRoutineVersion++;
		}

		/// <summary>
		/// Start updating all patches synchronously
		/// </summary>
		/// <param name="typeMask"></param>
		/// <param name="uvRect"></param>
		public void UpdateTypesSync(long typeMask, Rect uvRect, PatchType type = PatchType.DynamicPatch)
		{
            RecreateDataArrays();
			CheckUpdatesOverlap();
			if (m_Updater == null)
				m_Updater = new BatchUpdateJob(this);
			// Clamp to 0..1 and round outward so a rect partly covering a patch still includes it.
			// Example: xMin 0.1, xMax 0.3 at resolution 16 gives patches 1 to 4, since 0.3 * 16 =
			// 4.8 is rounded up to 5 and the loop stops before it.
			int xs = Mathf.FloorToInt(Mathf.Clamp01(uvRect.xMin) * PatchesResolution);
			int ys = Mathf.FloorToInt(Mathf.Clamp01(uvRect.yMin) * PatchesResolution);
			int xe = Mathf.CeilToInt(Mathf.Clamp01(uvRect.xMax) * PatchesResolution);
			int ye = Mathf.CeilToInt(Mathf.Clamp01(uvRect.yMax) * PatchesResolution);
			for (int x = xs; x < xe; x++)
				for (int y = ys; y < ye; y++)
				{
					int patchIndex = x * PatchesResolution + y;
					m_Updater.Start(patchIndex, typeMask, type);
					// An unlimited budget finishes each patch before moving on.
					m_Updater.Update(Single.MaxValue);
				}
			m_CurrentUpdateRoutineVersion = 0;
		}

		/// <summary>
		/// Start incremental update of all patches
		/// </summary>
		/// <param name="typeMask"></param>
		/// <param name="uvRect"></param>
		/// <returns></returns>
		public IEnumerator UpdateTypesRoutine(long typeMask, Rect uvRect, PatchType patchType = PatchType.DynamicPatch)
		{
            RecreateDataArrays();
			CheckUpdatesOverlap();
			int myVersion = m_CurrentUpdateRoutineVersion;
			if (m_Updater == null)
				m_Updater = new BatchUpdateJob(this);
			int xs = Mathf.FloorToInt(Mathf.Clamp01(uvRect.xMin) * PatchesResolution);
			int ys = Mathf.FloorToInt(Mathf.Clamp01(uvRect.yMin) * PatchesResolution);
			int xe = Mathf.CeilToInt(Mathf.Clamp01(uvRect.xMax) * PatchesResolution);
			int ye = Mathf.CeilToInt(Mathf.Clamp01(uvRect.yMax) * PatchesResolution);
			// Patch count for progress reporting; zero for an empty rect, in which case the loop
			// never runs and no division happens.
			int n = (ye - ys) * (xe - xs);
			for (int x = xs; x < xe; x++)
				for (int y = ys; y < ye; y++)
				{
					int patchIndex = x * PatchesResolution + y;
					m_Updater.Start(patchIndex, typeMask, patchType);
					while (!m_Updater.JobComplete)
					{
                        m_Updater.Update(RuntimeFrameBudget);

						// Yields progress from 0 toward 1 once per budget slice.
						yield return (float)((x - xs) * (ye - ys) + (y - ys)) / n;

						// A newer update bumped the version, so this routine stops without
						// resetting it.
						if (m_CurrentUpdateRoutineVersion != myVersion)
							yield break;
					}
				}
			m_CurrentUpdateRoutineVersion = 0;
		}

		/// <summary>
		/// Get UV rect of a single patch
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public Rect GetPatchRect(int x, int y)
		{
			var uv = new Vector2(x / (float)PatchesResolution, y / (float)PatchesResolution);
			return new Rect(uv.x, uv.y, 1f / PatchesResolution, 1f / PatchesResolution);
		}

		/// <summary>
		/// Reset object data at a given index
		/// </summary>
		/// <param name="patchIndex"></param>
		/// <param name="typeIndex"></param>
		/// <returns></returns>
		public GameObject ResetPatchObject(int patchIndex, int typeIndex)
		{
			var type = Types[typeIndex];
			// A grass patch holds its instances and its PatchCulling, so a reused one is replaced.
			if (type.PatchType == PatchType.GrassPatch)
				ClearPatch(patchIndex, type, true);

			var go = GetPatchObject(patchIndex, type);
            
			if (!go)
			{
				if (!type.PatchesHolder)
				{
					// The holder is created lazily on the first patch of a type and sized for the
					// current grid.
					type.PatchesHolder = new GameObject("FoliageType " + typeIndex).AddComponent<LAMBatchedFoliage_PatchesHolder>();
					type.PatchesHolder.hideFlags = type.PatchesHolder.hideFlags | HideFlags.HideInHierarchy | HideFlags.NotEditable;
					type.PatchesHolder.transform.SetParent(transform, false);
					type.PatchesHolder.transform.localPosition = Vector3.zero;
					type.PatchesHolder.transform.localRotation = Quaternion.identity;
					type.PatchesHolder.PatchObjects = new GameObject[PatchesResolution * PatchesResolution];
					type.PatchesHolder.MergeGeometry = type.MergeGeometry;
					type.PatchesHolder.FoliageHolder = new GameObject("FoliageType " + typeIndex);
					type.PatchesHolder.FoliageHolder.AddComponent<LAMBatchedFoliage_FoliageHolder>().PatchesHolder = type.PatchesHolder;
					type.PatchesHolder.FoliageHolder.transform.SetParent(m_GrassPatcher.transform, false);
				}
				// A patch without a prefab is an empty object with no renderer or filter; both
				// checks below allow for that.
				go = type.PatchPrefab ? Instantiate(type.PatchPrefab.gameObject, Vector3.zero, Quaternion.identity) : new GameObject();
				var meshRenderer = go.GetComponent<MeshRenderer>();

				go.hideFlags = go.hideFlags | HideFlags.HideInHierarchy | HideFlags.NotEditable;
				go.transform.localPosition = Vector3.zero;
				go.transform.localRotation = Quaternion.identity;
				go.name = go.name + " patch " + patchIndex;

				// Non-static patches go under the shared GrassPatcher object, which RunDestroy
				// removes; static ones stay under this terrain.
				if (type.PatchType != PatchType.StaticPatch)
				{
					go.transform.SetParent(type.PatchesHolder.FoliageHolder.transform, false);
				}
				else
				{
					go.transform.SetParent(type.PatchesHolder.transform, false);
				}

				var meshFilter = go.GetComponent<MeshFilter>();
				if (meshFilter)
					meshFilter.sharedMesh = null;

				if (type.ForceDisableShadows && meshRenderer)
					meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				type.PatchesHolder.AddObject(patchIndex, go);
			}
			// Also run on existing non-grass objects so a reused patch starts empty.
			ClearPatch(patchIndex, type, false);
			return go;
		}

		private void Update()
		{
			if (Application.isPlaying)
			{
				DoUpdate();
            }
		}

        /// <summary>
		/// Update patches around attached object, called on every frame.
		/// </summary>
		private void DoUpdate()
		{
			// Follows the terrain because non-static patches are parented to GrassPatcher, not to
			// the terrain.
			if (m_GrassPatcher.transform.position != transform.position)
			{
				m_GrassPatcher.transform.position = transform.position;
			}

			if (!Application.isPlaying)
			{
				GrassRebuildDistance = 80f;
				RuntimeRebuildDistance =  80f;
			}
			else
			{
				// Dynamic patches use a range 20 units past grass, so they are loaded first and
				// stay around longer.
				RuntimeRebuildDistance = GrassRebuildDistance + 20f;
			}
            LAMQualitySettings.RefreshGrassSettings(GrassRebuildDistance);

            if (m_CurrentUpdateRoutineVersion > 0)
                return;
            if (!isRebuild)
                return;
            
			if (m_Updater == null)
				m_Updater = new BatchUpdateJob(this);
			float MsToUpdateLeft = RuntimeFrameBudget;
			if (!m_Updater.JobComplete)
			{
				// Work left unfinished from the previous frame is continued first and counts
				// against this frame's budget.
				MsToUpdateLeft -= m_Updater.Update(MsToUpdateLeft);
				if (MsToUpdateLeft <= 0f)
				{
					return;
				}
			}

			Vector3 origin = transform.InverseTransformPoint(Camera.main.transform.position);
			// Camera position as a 0..1 fraction of terrain size; values can fall outside when the
			// camera is off the terrain.
			Vector2 relPos = new Vector2(origin.x / m_Terrain.terrainData.size.x, origin.z / m_Terrain.terrainData.size.z);
			int centerX = Mathf.FloorToInt(relPos.x * PatchesResolution);
			int centerY = Mathf.FloorToInt(relPos.y * PatchesResolution);

			if (!Application.isPlaying)
			{
				// In edit mode, removal runs before building and any removal ends the frame.
				if (TryDestroyPatchCycle(centerX, centerY, PatchType.GrassPatch))
					return;

				if (TryDestroyPatchCycle(centerX, centerY, PatchType.DynamicPatch))
					return;
			}

			// The camera's own patch is built before the surrounding rings.
			if (TryBuildPatchRuntime(centerX, centerY, ref MsToUpdateLeft, PatchType.GrassPatch))
				return;

			if (TryBuildPatchCycle(centerX, centerY, ref MsToUpdateLeft, PatchType.GrassPatch))
				return;

			// Out-of-range removal only runs once all grass in range is built.
			if (Application.isPlaying && TryDestroyPatchCycle(centerX, centerY, PatchType.GrassPatch))
				return;

			if (TryBuildPatchRuntime(centerX, centerY, ref MsToUpdateLeft, PatchType.DynamicPatch))
				return;

			if (TryBuildPatchCycle(centerX, centerY, ref MsToUpdateLeft, PatchType.DynamicPatch))
				return;

			if (Application.isPlaying && TryDestroyPatchCycle(centerX, centerY, PatchType.DynamicPatch))
				return;
		}

		/// <summary>
		/// Build patches cycle. Searches another patch to build around the attached object.
		/// </summary>
		/// <param name="cx">Patch origin start X</param>
		/// <param name="cy">Patch origin start Y</param>
		/// <param name="budget">How many milliseconds we have spare remaining?</param>
		/// <returns></returns>
		private bool TryBuildPatchCycle(int cx, int cy, ref float budget, PatchType patchType = PatchType.DynamicPatch)
		{

			// Radius in patch cells. Example: an 80 unit range on a 1000 unit terrain with 16
			// patches gives 80 / 62.5 = 1.28, rounded up to 2.
			int loadRadius = (patchType == PatchType.DynamicPatch)
				? Mathf.CeilToInt(Mathf.Max(RuntimeRebuildDistance / (m_Terrain.terrainData.size.x / PatchesResolution), RuntimeRebuildDistance / (m_Terrain.terrainData.size.z / PatchesResolution)))
				: Mathf.CeilToInt(Mathf.Max(GrassRebuildDistance / (m_Terrain.terrainData.size.x / PatchesResolution), GrassRebuildDistance / (m_Terrain.terrainData.size.z / PatchesResolution)));
            // Rings grow outward from the camera so near patches build first; the centre ring is
            // handled by the caller, and the last ring is loadRadius, the edge that
            // TryDestroyPatchCycle keeps.
            for (int r = 1; r <= loadRadius; r++)
			{
				int minx = Math.Max(0, cx - r);
				int maxx = Math.Min(cx + r, PatchesResolution - 1);
				int miny = Math.Max(0, cy - r);
				int maxy = Math.Min(cy + r, PatchesResolution - 1);
				for (int x = minx; x <= maxx; x++)
				{
					// Ring edges may lie off the grid; TryBuildPatchRuntime rejects those cells.
					if (TryBuildPatchRuntime(x, cy - r, ref budget, patchType))
						return true;
					if (TryBuildPatchRuntime(x, cy + r, ref budget, patchType))
						return true;
				}
				for (int y = miny; y <= maxy; y++)
				{
					if (TryBuildPatchRuntime(cx - r, y, ref budget, patchType))
						return true;
					if (TryBuildPatchRuntime(cx + r, y, ref budget, patchType))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Try build a patch at specific patch coordinates
		/// </summary>
		/// <param name="x">Patch origin X</param>
		/// <param name="y">Patch origin Y</param>
		/// <param name="msLeft">How many milliseconds we have spare remaining?</param>
		/// <returns></returns>
		private bool TryBuildPatchRuntime(int x, int y, ref float msLeft, PatchType patchType = PatchType.DynamicPatch)
		{
			if (x < 0 || x >= PatchesResolution || y < 0 || y >= PatchesResolution)
			{
				return false;
			}
            var invalid = m_PatchesValidity[x, y];
			// Zero means every type in this cell is built already.
			if (invalid == 0)
			{
				return false;
			}
			int patchIndex = x * PatchesResolution + y;
			switch (patchType)
			{
				case PatchType.DynamicPatch:
					if (!m_DynamicListPatch.Contains(patchIndex))
						m_DynamicListPatch.Add(patchIndex);
					break;
				case PatchType.GrassPatch:
					if (!m_GrassListPatch.Contains(patchIndex))
						m_GrassListPatch.Add(patchIndex);
					break;
				default:
					break;
			}


			// Rebuilds all flagged types, including types of another patch type that are also set
			// in the mask.
			m_Updater.Start(patchIndex, invalid, patchType);
			msLeft -= m_Updater.Update(msLeft);
			// True once the budget is used up, which makes callers stop for this frame.
			return msLeft <= 0f;
		}

		/// <summary>
		/// Try destroy patch cycle. Search a patch to destroy around the attached object.
		/// </summary>
		/// <param name="cx"></param>
		/// <param name="cy"></param>
		/// <returns></returns>
		private bool TryDestroyPatchCycle(int cx, int cy, PatchType patchType = PatchType.DynamicPatch)
		{
			int drawRadius = (patchType == PatchType.DynamicPatch) 
				? Mathf.CeilToInt(Mathf.Max(RuntimeRebuildDistance / (m_Terrain.terrainData.size.x / PatchesResolution), RuntimeRebuildDistance / (m_Terrain.terrainData.size.z / PatchesResolution)))
				: Mathf.CeilToInt(Mathf.Max(GrassRebuildDistance / (m_Terrain.terrainData.size.x / PatchesResolution), GrassRebuildDistance / (m_Terrain.terrainData.size.z / PatchesResolution)));
			int minx = Math.Max(0, cx - drawRadius);
			int maxx = Math.Min(cx + drawRadius, PatchesResolution - 1);
			int miny = Math.Max(0, cy - drawRadius);
			int maxy = Math.Min(cy + drawRadius, PatchesResolution - 1);
			// The rect is in patch cells and keeps the maximum edge; the inclusive check in
			// TryDestroyPatchRuntime retains it.
			var buildRect = new Rect(minx, miny, maxx - minx, maxy - miny);

			var listPatch = patchType == PatchType.GrassPatch ? m_GrassListPatch : m_DynamicListPatch;
			if (listPatch.Count > 0)
				if (TryDestroyListPatch(buildRect, patchType))
					return true;
			return false;
		}

		/// <summary>
		/// Try destroy the listed patches outside of the build area
		/// </summary>
		/// <param name="buildRect"></param>
		/// <returns></returns>
		private bool TryDestroyListPatch(Rect buildRect, PatchType patchType = PatchType.DynamicPatch)
		{
			bool destroyed = false;
			switch (patchType)
			{
				case PatchType.DynamicPatch:
					for (int i = 0; i < m_DynamicListPatch.Count; i++)
					{
						if (m_DynamicListPatch.Count == 0)
							return false;
						if (TryDestroyPatchRuntime(m_DynamicListPatch[i], buildRect, patchType))
						{
							// Remove shifts later items down, so the index still advances and the
							// next item is skipped until a later frame.
							m_DynamicListPatch.Remove(m_DynamicListPatch[i]);
							destroyed = true;
						}
					}
					break;
				case PatchType.GrassPatch:
					for (int i = 0; i < m_GrassListPatch.Count; i++)
					{
						if (m_GrassListPatch.Count == 0)
							return false;
						if (TryDestroyPatchRuntime(m_GrassListPatch[i], buildRect, patchType))
						{
							m_GrassListPatch.Remove(m_GrassListPatch[i]);
							destroyed = true;
						}
					}
					break;
				default:
					break;
			}
			return destroyed;
		}

		/// <summary>
		/// Try destroy a single patch
		/// </summary>
		/// <param name="patchIndex"></param>
		/// <param name="buildRect"></param>
		/// <returns></returns>
		private bool TryDestroyPatchRuntime(int patchIndex, Rect buildRect, PatchType patchType = PatchType.DynamicPatch)
		{

			// An index beyond the grid means the resolution shrank; everything is reset instead.
			if (patchIndex >= PatchesResolution * PatchesResolution)
			{
				RunDestroy(true);
				return false;
			}


			int x = patchIndex / PatchesResolution;
			int y = patchIndex % PatchesResolution;

			if (x >= buildRect.xMin && x <= buildRect.xMax && y >= buildRect.yMin && y <= buildRect.yMax)
			{
				return false;
			}

			if (m_PatchesValidity.GetLength(0) != PatchesResolution)
			{
				RecreatePatchesValidity(true);
			}
			var patchValidity = m_PatchesValidity[x, y];
			bool destroyed = false;

			for (int i = 0; i < Types.Length; i++)
			{
				var type = Types[i];
				if (type.PatchType != patchType)
					continue;
				// A type still flagged for rebuild was never built in this cell, so there is
				// nothing to destroy.
				if (((patchValidity >> i) & 1L) != 0)
				{
					continue;
				}
				var prevValue = GetPatchObject(patchIndex, type);
				if (ReferenceEquals(prevValue, null))
				{
					continue;
				}
				ClearPatch(patchIndex, type, true);
				// Flagged again so it is rebuilt if the camera comes back.
				MarkValidity(patchIndex, i, false);
				destroyed = true;
			}
			return destroyed;
		}

		/// <summary>
		/// Converts relative UV-space position to terrain position
		/// </summary>
		/// <param name="relativePos"></param>
		/// <returns></returns>
		public Vector3 UvToTerrain(Vector2 relativePos)
		{
			var pos = Vector3.Scale(new Vector3(relativePos.x, 0, relativePos.y), m_Terrain.terrainData.size);
			pos.y = m_Terrain.terrainData.GetInterpolatedHeight(relativePos.x, relativePos.y);
			return pos;
		}

		/// <summary>
		/// Stores value of the type data
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="typeIndex"></param>
		/// <param name="value"></param>
		public void SetTypeData(int x, int y, int typeIndex, bool value)
		{
			var td = m_Terrain.terrainData;
			// Data is laid out row-major by detail row: index = y * detailWidth + x.
			var prev = DataHolder.Data[y * td.detailWidth + x];
			if (value)
				DataHolder.Data[y * td.detailWidth + x] = prev | (1L << typeIndex);
			else
				DataHolder.Data[y * td.detailWidth + x] = prev & ~(1L << typeIndex);
		}

		/// <summary>
		/// Stores a chunk of type data at specified position in array form for undo purposes
		/// </summary>
		/// <param name="xStart"></param>
		/// <param name="yStart"></param>
		/// <param name="detailIndex"></param>
		/// <param name="data"></param>
		public void SetTypeDataRect(int xStart, int yStart, int detailIndex, int[,] data)
		{
			for (int y = 0; y < data.GetLength(1); y++)
			{
				for (int x = 0; x < data.GetLength(0); x++)
				{
					// Negative entries mean leave this cell as it is; zero clears and positive
					// sets.
					if (data[x, y] >= 0)
					{
						// x and y are swapped on purpose: data[x, y] is in detail-map order with
						// the first index as row.
						SetTypeData(y + xStart, x + yStart, detailIndex, data[x, y] > 0);
					}
				}
			}
		}

		/// <summary>
		/// Helper method to get the asset name using specified index
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public string GetTypeName(int index)
		{
			if (index < 0 || index >= Types.Length) return "invalid";
			string name = Types[index].Name;
			if (string.IsNullOrEmpty(name))
			{
				var asset = Types[index].PatchPrefab ? (UnityEngine.Object)Types[index].PatchPrefab : Types[index].InstancePrefab;
				name = asset ? asset.name : "Type";
			}
			return name + "(#" + index + ")";
		}

		/// <summary>
		/// Remove type index from the type list and shift bits accordingly
		/// </summary>
		/// <param name="index"></param>
		public void Remove(int index)
		{
			// Filters by reference, so every entry equal to the removed type is dropped, not just
			// the one at index.
			Types = Types.Where(t => t != Types[index]).ToArray();
			RecreateDataArrays();
			// Shift bits
			var td = m_Terrain.terrainData;
			for (int x = 0; x < td.detailWidth; x++)
			{
				for (int y = 0; y < td.detailHeight; y++)
				{
					var prev = DataHolder.Data[y * td.detailWidth + x];
					// Bits above index shift down by one, taking over the removed bit, and bits
					// below stay. Example: index 1 on 1101 gives 111.
					long high = prev >> 1;
					long low = (1L << index) - 1;
					prev &= low;
					prev |= high & ~low;
					DataHolder.Data[y * td.detailWidth + x] = prev;
				}
			}
		}

		/// <summary>
		/// Mark a patch as valid/invalid
		/// </summary>
		/// <param name="patchIndex"></param>
		/// <param name="typeIndex"></param>
		/// <param name="valid"></param>
		public void MarkValidity(int patchIndex, int typeIndex, bool valid)
		{
			if (m_PatchesValidity != null)
			{
				int x = patchIndex / PatchesResolution;
				int y = patchIndex % PatchesResolution;
				// Valid clears the rebuild bit and invalid sets it, matching the
				// RecreatePatchesValidity layout.
				if (valid)
					m_PatchesValidity[x, y] &= ~(1L << typeIndex);
				else
					m_PatchesValidity[x, y] |= (1L << typeIndex);
			}
		}

		/// <summary>
		/// Clears all patches for this type
		/// </summary>
		/// <param name="typeIndex"></param>
		public void ClearType(int typeIndex)
		{
			var type = Types[typeIndex];
			for (int x = 0; x < PatchesResolution; x++)
			{
				for (int y = 0; y < PatchesResolution; y++)
				{
					int patchIndex = x * PatchesResolution + y;
					ClearPatch(patchIndex, type, true);
					// Flagged invalid so the type is rebuilt when next in range.
					MarkValidity(patchIndex, typeIndex, false);
				}
			}
		}

        /// <summary>
        /// Asks to cancel asynchroneous patch rebuild if any is in progress
        /// </summary>
        public void CancelPendingRebuild()
        {
            if (m_Updater != null)
                m_Updater.CancelJob();
		}

		public void RunDestroy(bool newResolution = false, bool destroyAll = false)
		{
			try
			{
				for (int i = 0; i < Types.Length; i++)
				{
					// Static patches survive a normal reset; only destroyAll removes them.
					if (Types[i].PatchType == PatchType.StaticPatch && !destroyAll)
						continue; // don't delete static objects

					if (Types[i].PatchesHolder != null)
					{
						if (Types[i].PatchesHolder.FoliageHolder != null)
							UnityEngine.Object.DestroyImmediate(Types[i].PatchesHolder.FoliageHolder);
						UnityEngine.Object.DestroyImmediate(Types[i].PatchesHolder.gameObject);
						Types[i].PatchesHolder = null;
					}
				}

				m_DynamicListPatch.Clear();
				m_GrassListPatch.Clear();
				RecreatePatchesValidity(newResolution);

				m_CurrentUpdateRoutineVersion = 0;

				// A full destroy also stops per-frame rebuilding until RunDestroy is called again
				// without destroyAll.
				isRebuild = !destroyAll;
				return;
			}
			finally
			{
				// Runs even if a destroy throws, to release memory freed by removing many patch
				// objects at once.
				GC.Collect();
			}
		}
    }
}
