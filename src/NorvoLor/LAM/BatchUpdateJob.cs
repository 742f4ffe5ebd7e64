/*
 * Builds the foliage of one terrain patch a little at a time, spread over several calls. Start
 * chooses the patch, a bitmask of enabled types and a patch type filter, and Update is then called
 * repeatedly with a millisecond budget until JobComplete turns true. For each selected type,
 * PrepareType works out the aligned cell grid and how many instances to place, and resets the
 * patch object and the builder. BuildSomeMeshes then walks the cells from a cursor kept in fields,
 * so it can stop mid-grid and resume on the next call; at the end of the grid it finalizes the
 * mesh or grass patch and marks the type valid.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvoLor.LAM
{
	public class BatchUpdateJob {
		private readonly LAMBatchedFoliage m_Foliage;
		private TerrainData m_TerrainData;
		private Stopwatch m_Stopwatch;
		private readonly MeshBuilder m_MeshBuilder = new MeshBuilder();
		private readonly PatchBuilder m_PatchBuilder = new PatchBuilder();

		private int m_PatchIndex;
		/// <summary>
		/// Bit i enables type i.
		/// </summary>
		private long m_Mask;

		// state
		private int m_TypeIndex;
		private bool m_TypeInProgress;
		private bool m_Complete;

		/// <summary>
		/// Cell cursor and grid bounds set by PrepareType and advanced by BuildSomeMeshes; they
		/// must survive between Update calls.
		/// </summary>
		private int m_PlacesLeft, m_XStart, m_XEnd, m_YStart, m_YEnd;
		private int m_Stepx, m_Stepy, m_XCell, m_YCell, m_PlacesToFill;
		private Rect m_PatchRect;
		private Matrix4x4 m_RotOffset;
		private GameObject m_PatchRootObject;
		private Constants.PatchType m_PatchType;

		public BatchUpdateJob(LAMBatchedFoliage foliage) {
			m_Foliage = foliage;
			m_TerrainData = m_Foliage.GetComponent<Terrain>().terrainData;
			m_Stopwatch = new Stopwatch();
			// Starts complete so an idle job reports JobComplete before Start is ever called.
			m_Complete = true;
		}

		public bool JobComplete {
			get { return m_Complete; }
		}

		public void Start(int patchIndex, long mask, Constants.PatchType type = Constants.PatchType.DynamicPatch) {
			m_PatchIndex = patchIndex;
			m_Mask = mask;
			m_PatchType = type;
			m_TypeIndex = 0;
			m_Complete = false;
			m_TypeInProgress = false;
		}

		/// <summary>
		/// Repeats DoUpdate until the budget is spent or the job ends, then returns the elapsed
		/// milliseconds with their fraction.
		/// </summary>
		public float Update(float maxMs) {
			m_Stopwatch.Reset();
			m_Stopwatch.Start();

			// DoUpdate returns true after a type is finished, so the next type can start within
			// the same budget.
			while (DoUpdate(maxMs)) { }
			
			return (float)m_Stopwatch.Elapsed.TotalMilliseconds;
		}

		private bool DoUpdate(float maxMs) {
			// return early if time's up
			if (m_Stopwatch.ElapsedMilliseconds >= maxMs || m_Complete) { return false; }

			// search for next enabled type that needs to instance something
			if (!m_TypeInProgress) {
				// Since && binds tighter than ||, a type is skipped when its mask bit is clear, or
				// when the filter is not All and the type's PatchType differs.
				while (m_TypeIndex < m_Foliage.Types.Length &&
				       ((m_Mask & (1L << m_TypeIndex)) == 0 ||
				        m_PatchType != Constants.PatchType.All && m_Foliage.Types[m_TypeIndex].PatchType != m_PatchType))
				                                        { m_TypeIndex++; }
				if (m_TypeIndex >= m_Foliage.Types.Length) { 
					m_Complete = true;
					return false;
				}

				PrepareType(m_TypeIndex);

				// Nothing to place: any old content for the type is cleared and the type is marked
				// valid without creating a patch object.
				if (m_PlacesToFill == 0) {
					m_Foliage.ClearPatch(m_PatchIndex, m_Foliage.Types[m_TypeIndex], true);
					m_Foliage.MarkValidity(m_PatchIndex, m_TypeIndex, true);
					m_TypeIndex++;
					return true;
				}

				m_TypeInProgress = true;
			}

			BuildSomeMeshes(maxMs);
			// True only when BuildSomeMeshes reached the end of the type.
			return !m_TypeInProgress;
		}

		private void PrepareType(int typeIndex) {
			// type and batch calculations
			var type = m_Foliage.Types[typeIndex];

			int maxPerPatch = type.MaxPerPatch;
			// Mesh indices are 16 bit, so vertices per patch are capped at ushort.MaxValue; a
			// 100-vertex mesh allows 65535/100 = 655 instances.
			if (type.Mesh && type.MaxPerPatch > ushort.MaxValue/type.Mesh.vertexCount) {
				maxPerPatch = ushort.MaxValue/type.Mesh.vertexCount;
				Debug.LogWarning("Type " + m_Foliage.GetTypeName(typeIndex) +
				                 " MaxPerPatch too high: not enough vertices to batch that many instances. Max supported is " +
				                 maxPerPatch, m_Foliage);
			}

			// patch rect (uv)
			int ix = m_PatchIndex/m_Foliage.PatchesResolution;
			// Index is split as column = index / resolution and row = index % resolution; with
			// resolution 8, index 19 gives ix 2, iy 3.
			int iy = m_PatchIndex%m_Foliage.PatchesResolution;
			m_PatchRect = m_Foliage.GetPatchRect(ix, iy);

			var td = m_TerrainData;

			// cell rect
			m_XStart = Mathf.FloorToInt(m_PatchRect.xMin* td.detailWidth);
			// Floor on the start and ceiling on the end include cells the patch only partly
			// covers.
			m_XEnd = Mathf.CeilToInt(m_PatchRect.xMax*td.detailWidth);
			m_YStart = Mathf.FloorToInt(m_PatchRect.yMin*td.detailHeight);
			m_YEnd = Mathf.CeilToInt(m_PatchRect.yMax*td.detailHeight);

			// cell precalculations
			m_Stepx = Mathf.RoundToInt(type.MinDistance/td.size.x*td.detailWidth);
			m_Stepy = Mathf.RoundToInt(type.MinDistance/td.size.z*td.detailHeight);
			if (m_Stepx == 0) { m_Stepx = 1; }
			if (m_Stepy == 0) { m_Stepy = 1; }
			// Starts are rounded up to a multiple of the step so all patches sample one
			// terrain-wide lattice; start 13 with step 4 becomes 16.
			m_XStart = Mathf.CeilToInt(((float) m_XStart)/m_Stepx)*m_Stepx;
			m_YStart = Mathf.CeilToInt(((float) m_YStart)/m_Stepy)*m_Stepy;

			// count actual place for instances in this patch
			int count = 0;
			var map = m_Foliage.DataHolder.Data;
			for (int j = m_XStart; j < m_XEnd; j += m_Stepx) {
				for (int jj = m_YStart; jj < m_YEnd; jj += m_Stepy) {
					// The map is row-major, indexed row * detailWidth + column; out-of-range cells
					// are not counted.
					if(map.Length > (jj * td.detailWidth + j)){
						long v = map[jj * td.detailWidth + j];
						if ((v & (1L << typeIndex)) != 0) {
							count++;
						}
					} else {
						Debug.Log("jj is out of DataHolder! [count timer]");
					}

				}
			}
			m_XCell = m_XStart;
			m_YCell = m_YStart;
			m_PlacesLeft = count;
			// Count is capped by maxPerPatch, then scaled during play; 300 places, cap 655,
			// multipliers 0.5 and 1 give 150.
			m_PlacesToFill = Math.Min(count, maxPerPatch);
			if (Application.isPlaying) {
				m_PlacesToFill = Mathf.RoundToInt(m_Foliage.RuntimeDensityMultiplier * type.DensityAdjustment * m_PlacesToFill);
			}


			// create patch - do not create if no objects need to be spawned
			if (m_PlacesToFill > 0) {
				// deactivate or create (or load) new patch
				m_PatchRootObject = m_Foliage.ResetPatchObject(m_PatchIndex, m_TypeIndex); 
				// move PatchObject to correct coordinates (patchRoot centered in the global mesh center)
				// The root sits at the patch center; instance positions are stored relative to it.
				m_PatchRootObject.transform.localPosition = m_Foliage.UvToTerrain(m_PatchRect.center);
				// prepare mesh builder
				m_RotOffset = Matrix4x4.TRS(type.AdditionalOffset, Quaternion.Euler(type.AdditionalRotation), Vector3.one);
				// Grass patches go through PatchBuilder with the prefab's shared materials; every
				// other type goes through MeshBuilder.
				if (type.Mesh) {
					if (type.PatchType != Constants.PatchType.GrassPatch && m_PatchRootObject != null) { 
						m_MeshBuilder.Reset(type.Mesh);
					}
					if (type.PatchType == Constants.PatchType.GrassPatch && m_PatchRootObject != null) {
						var materials =
							type.PatchPrefab.GetComponent<MeshRenderer>().sharedMaterials;
						m_PatchBuilder.Reset(type.Mesh, materials, m_PatchRootObject); 
					}
					if(!m_PatchRootObject) {
						Debug.Log("PatchRootObject is null! (Reset)");
					}
				}
			}
		}

		private void BuildSomeMeshes(float maxMs) {
			// Seeds depend on the type index, so each type gets its own placement while the same
			// seed repeats the same layout.
			var positionNoise = new LatticeNoise(m_Foliage.RandomSeed + m_TypeIndex*20);
			var displacementNoise = new LatticeNoise(m_Foliage.RandomSeed + m_TypeIndex*137);
			var rotationNoise = new LatticeNoise(m_Foliage.RandomSeed + m_TypeIndex*675);
			var scaleNoise = new LatticeNoise(m_Foliage.RandomSeed + m_TypeIndex*4356);

			var td = m_TerrainData;
			var map = m_Foliage.DataHolder.Data;

			Vector3 offset = m_Foliage.UvToTerrain(m_PatchRect.center);

			var type = m_Foliage.Types[m_TypeIndex];
			bool hasMesh = type.Mesh;

			// Generating noise and
			// spawn if random fit condition
			while (m_XCell < m_XEnd) {
				while (m_YCell < m_YEnd) {
					if(map.Length > (m_YCell * td.detailWidth + m_XCell)) {
						long density = map[m_YCell * td.detailWidth + m_XCell];
						if ((density & (1L << m_TypeIndex)) == 0) {
							m_YCell += m_Stepy;
							continue;
						}
					} else { Debug.Log("m_Cell is out of DataHolder! [build some meshes]"); }

					// The ratio of instances still needed to places still unvisited; 150 needed
					// out of 300 left gives 0.5. Accepting scores at or below it spreads the picks
					// over the whole patch instead of filling the first cells.
					float threshold = m_PlacesToFill/((float) m_PlacesLeft);
					m_PlacesLeft--;
					float score = positionNoise.GetValue01(m_XCell, m_YCell);
					if (score > threshold) {
						m_YCell += m_Stepy;
						continue;
					}

					//OK, do it first coordinates in map
					Vector2 pinUV = new Vector2(((float) m_XCell)/td.detailWidth, ((float) m_YCell)/td.detailHeight);
					//Then in world
					var displacement =
						new Vector2(displacementNoise.GetValue(m_XCell, m_YCell)/td.detailWidth,
						            displacementNoise.GetValue(m_XCell + 971, m_YCell + 1389)/td.detailHeight);
					// Jitter is converted to UV by dividing by the detail size and then halved;
					// the second sample uses shifted coordinates so x and y differ.
					pinUV += displacement*0.5f;

					var pinWorld = m_Foliage.UvToTerrain(pinUV);
					var normal = td.GetInterpolatedNormal(pinUV.x, pinUV.y);
					
					// Positions are relative to the patch root, which sits at the patch center.
					Vector3 position = pinWorld - offset;
                    // RotateToNormal blends from upright (0) to fully aligned with the terrain
                    // normal (1).
                    Quaternion rotation = Quaternion.Lerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), type.RotateToNormal);
                    //Rotation around normal
                    if (type.RandomRotation)
						rotation *= Quaternion.Euler(0, rotationNoise.GetValue(m_XCell, m_YCell)*180, 0);

					//Add some scalings between instances
					Vector3 scale = Vector3.one*
					                type.ScaleVariation.Get(scaleNoise.GetValue01(m_XCell, m_YCell))*
					                m_Foliage.MeshScaleMultiplier;

					// spawn mesh instance
					if (hasMesh) {
						if(type.PatchType != Constants.PatchType.GrassPatch && m_PatchRootObject != null) { 
							m_MeshBuilder.AddMeshInstance(Matrix4x4.TRS(position, rotation, scale)*m_RotOffset, Color.white);
						}
						if(type.PatchType == Constants.PatchType.GrassPatch && m_PatchRootObject != null) {
							m_PatchBuilder.AddPatchInstance(position, rotation, scale);
						}
					}

					// spawn prefab instance
					if (type.InstancePrefab) {
						// Parented with worldPositionStays false, so these coordinates are local
						// to the patch root.
						GameObject inst = InstantiatePrefab(position + type.AdditionalOffset,
						                                    rotation*Quaternion.Euler(type.AdditionalRotation), scale);
						inst.name += string.Format("({0} {1})", m_XCell, m_YCell);
						inst.transform.SetParent(m_PatchRootObject.transform, false);
					}

					m_PlacesToFill--;
					m_YCell += m_Stepy;
					// Once the quota is met, the cursor jumps to the end so both loops exit and
					// the type is finalized.
					if (m_PlacesToFill == 0) {
						// mark as empty
						m_XCell = m_XEnd;
						m_YCell = m_YEnd;
					}

					// return early if time's up
					if (m_Stopwatch.ElapsedMilliseconds >= maxMs) {
						return;
					}
				}

				// move to next row
				m_XCell += m_Stepx;
				// Next column; the inner loop restarts from the aligned start.
				m_YCell = m_YStart;
			}

			// build mesh (if any)
			if (hasMesh)
            {
				// Built only after the whole grid is walked, so a partial build never reaches the
				// MeshFilter.
				if(type.PatchType != Constants.PatchType.GrassPatch && m_PatchRootObject != null) { 
					var mesh = m_MeshBuilder.CreateMesh();
					m_PatchRootObject.GetComponent<MeshFilter>().sharedMesh = mesh;
					m_PatchRootObject.hideFlags |= HideFlags.HideInHierarchy | HideFlags.NotEditable;
				}
				if(type.PatchType == Constants.PatchType.GrassPatch && m_PatchRootObject != null) {
					// make it use PatchCulling
					var newChunk = m_PatchRootObject.AddComponent<PatchCulling>();
					// detailpatches for culling
					newChunk.DetailPatches = m_PatchBuilder.CreatePatch();
					// register it with the foliage holder's PatchesHolder for culling
					var foliageHolder =  m_PatchRootObject.transform.parent.gameObject.GetComponent<LAMBatchedFoliage_FoliageHolder>();

					// Grass patches register with the holder on the root's parent, which then
					// handles their culling.
					foliageHolder.PatchesHolder.AddLAMPatch(newChunk);
					m_PatchRootObject.hideFlags |= HideFlags.HideInHierarchy | HideFlags.NotEditable;
				}
				if (type.PatchesHolder != null) {
					type.PatchesHolder.PrepareCull(m_PatchIndex, m_Foliage);
				}
            }
                
			// mark validity
			m_Foliage.MarkValidity(m_PatchIndex, m_TypeIndex, true);

			// move to next type
			m_TypeInProgress = false;
			m_TypeIndex++;
		}

		private GameObject InstantiatePrefab(Vector3 pos, Quaternion rotation, Vector3 scale) {
			var type = m_Foliage.Types[m_TypeIndex];
			var inst = UnityEngine.Object.Instantiate<GameObject>(type.InstancePrefab, pos, rotation);
			inst.transform.localScale = scale;
			return inst;
		}

		/// <summary>
		/// Ending a job mid-type removes the half-built prefab instances of that type; the job then
		/// reports complete.
		/// </summary>
		public void CancelJob() {
			if (m_Complete) { return; }
			// m_TypeIndex is past the last type once that one ended, so the type is read only while
			// one is in progress.
			if (m_TypeInProgress && m_PatchRootObject && m_Foliage.Types[m_TypeIndex].InstancePrefab) {
				m_Foliage.ClearPatch(m_PatchIndex, m_Foliage.Types[m_TypeIndex], false);
			}
			m_Complete = true;
		}
	}
}
