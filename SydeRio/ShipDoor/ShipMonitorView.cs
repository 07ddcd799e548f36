/*
 * Draws two extra faces over the ship's map-screen mesh, one on the map submesh and one on the
 * side submesh, each using its own clone of the TV prefab's live screen material. TryCreate checks
 * the screen's shape and the material, then the constructor builds meshes, renderers and audio.
 * Tick, called repeatedly, holds or releases a monitor lease and the external takeover, hides and
 * mutes under a higher-priority lease, switches audio on stage changes and picks each face's
 * texture and crop. The static s_scopeOwner marks which instance owns the takeover, and Dispose
 * releases it and destroys what was built.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using ZENRIRIXCore.Modules.Monitor;
using ZENRIRIXCore.Modules.ShipSystems;
using SydeRio.Broadcast;

namespace SydeRio.ShipDoor
{
    // Two monitors wearing the ship's own map screen, skin, and scope.
    internal sealed class ShipMonitorView : System.IDisposable
    {
        const string GeneralImprovementsGuid = "ShaosilGaming.GeneralImprovements";
        const float FlashHissVolume = 0.45f;
        const float StaticHissVolume = 0.75f;

        /// <summary>
        /// Null until first read, then the cached result of the plugin lookup; later reads do not
        /// query Chainloader again.
        /// </summary>
        static bool? s_generalImprovements;

        internal static bool GeneralImprovementsLoaded =>
            s_generalImprovements
            ?? (s_generalImprovements = Chainloader.PluginInfos.ContainsKey(GeneralImprovementsGuid)).Value;

        /// <summary>
        /// Passed as the owner in the lease request.
        /// </summary>
        readonly string _ownerId;
        readonly GameObject _root;
        readonly Mesh _mapMesh;
        readonly Mesh _sideMesh;
        readonly Material _mapMaterial;
        readonly Material _sideMaterial;
        readonly MeshRenderer _mapRenderer;
        readonly MeshRenderer _sideRenderer;
        readonly Texture _picture;
        /// <summary>
        /// Crop for a square flipbook cell (CellPixels by CellPixels), fed into ComposeCrop for
        /// atlas frames.
        /// </summary>
        readonly float _cellCropScaleU;
        readonly float _cellCropScaleV;
        readonly float _cellCropOffsetU;
        readonly float _cellCropOffsetV;
        /// <summary>
        /// Crop for the live material's own texture size, used on the map face for static noise and
        /// the plain picture. A missing texture leaves these at no crop.
        /// </summary>
        readonly float _legacyCropScaleU;
        readonly float _legacyCropScaleV;
        readonly float _legacyCropOffsetU;
        readonly float _legacyCropOffsetV;
        readonly ScreenAudio _sound;
        /// <summary>
        /// Length of each TvSpeech clip, zero for a null clip, indexed like Plugin.TvSpeech.
        /// </summary>
        readonly float[] _lineSeconds;
        MonitorLease _lease;
        /// <summary>
        /// Set even when the lease is refused, so acquisition is tried once per takeover stage
        /// rather than on every Tick.
        /// </summary>
        bool _takeoverAcquired;
        /// <summary>
        /// True when the takeover was already active under another view, so Tick retries OpenScope
        /// once s_scopeOwner becomes null.
        /// </summary>
        bool _scopeWaiting;
        /// <summary>
        /// _safetyHidden and _renderersVisible hold the last applied values, so renderers and mute
        /// are touched only when they change.
        /// </summary>
        bool _safetyHidden;
        bool _renderersVisible;
        /// <summary>
        /// Shared by every instance: the view that began the external monitor takeover, so that
        /// only it ends the takeover.
        /// </summary>
        static ShipMonitorView s_scopeOwner;
        /// <summary>
        /// Starts at the enum default, so a first Tick with that stage runs no stage-change audio.
        /// </summary>
        MonitorStage _stage;
        MaterialState _mapState;
        MaterialState _sideState;
        bool _disposed;

        /// <summary>
        /// Remembers what was last set on a material, so SetTexture, SetTextureScale and
        /// SetTextureOffset run only when a value differs. The comparisons use exact float
        /// equality.
        /// </summary>
        struct MaterialState
        {
            public Texture Texture;
            public float ScaleX;
            public float ScaleY;
            public float OffsetX;
            public float OffsetY;

            public void Apply(
                Material material,
                Texture texture,
                float scaleX,
                float scaleY,
                float offsetX,
                float offsetY)
            {
                // Unity's bool conversion is false for null and for destroyed materials alike.
                if (!material) return;
                if (texture != Texture)
                {
                    Texture = texture;
                    material.SetTexture(LocustTvView.UnlitColorMapId, texture);
                }
                if (scaleX != ScaleX || scaleY != ScaleY)
                {
                    ScaleX = scaleX;
                    ScaleY = scaleY;
                    material.SetTextureScale(
                        LocustTvView.UnlitColorMapId,
                        new Vector2(scaleX, scaleY));
                }
                if (offsetX != OffsetX || offsetY != OffsetY)
                {
                    OffsetX = offsetX;
                    OffsetY = offsetY;
                    material.SetTextureOffset(
                        LocustTvView.UnlitColorMapId,
                        new Vector2(offsetX, offsetY));
                }
            }
        }

        /// <summary>
        /// Private: TryCreate performs the checks this constructor relies on, such as a non-null
        /// screen and material.
        /// </summary>
        ShipMonitorView(
            string ownerId,
            MeshRenderer screen,
            Material liveMaterial)
        {
            _ownerId = ownerId;
            Transform parent = screen.transform;
            int layer = screen.gameObject.layer;
            // The root takes the screen's layer and sits at its local origin, so the copied
            // local-space vertices line up with the ship screen.
            _root = new GameObject("LocustShipMonitors") { layer = layer };
            _root.transform.SetParent(parent, false);

            Vector3 scale = parent.lossyScale;
            float biggest = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.y),
                Mathf.Abs(scale.z));
            // PushMeters is a world distance, and dividing by the largest scale axis turns it into
            // local units. With a largest scale of 2 the push is 0.002; a zero scale gives no
            // push.
            float push = biggest > 0f ? ShipScreenGeometry.PushMeters / biggest : 0f;

            // Each face gets its own clone, so texture and crop changes on one do not show on the
            // other or on the prefab.
            _mapMaterial = new Material(liveMaterial);
            _sideMaterial = new Material(liveMaterial);
            _mapRenderer = AddFace(
                _root.transform,
                "Map",
                layer,
                ShipScreenGeometry.MapPositions,
                ShipScreenGeometry.MapNormals,
                ShipScreenGeometry.MapUvs,
                ShipScreenGeometry.MapTriangles,
                push,
                _mapMaterial,
                out _mapMesh);
            _sideRenderer = AddFace(
                _root.transform,
                "Side",
                layer,
                ShipScreenGeometry.SidePositions,
                ShipScreenGeometry.SideNormals,
                ShipScreenGeometry.SideUvs,
                ShipScreenGeometry.SideTriangles,
                push,
                _sideMaterial,
                out _sideMesh);
            // Hidden until a Tick stage shows the overlay.
            _mapRenderer.enabled = false;
            _sideRenderer.enabled = false;
            _renderersVisible = false;

            // Serves both as the fallback picture and as the source size for the legacy crop.
            _picture = liveMaterial.GetTexture(LocustTvView.UnlitColorMapId);
            ShipScreenGeometry.PictureCrop(
                TvScreenFlipbook.CellPixels,
                TvScreenFlipbook.CellPixels,
                out _cellCropScaleU,
                out _cellCropScaleV,
                out _cellCropOffsetU,
                out _cellCropOffsetV);
            ShipScreenGeometry.PictureCrop(
                _picture != null ? _picture.width : 0,
                _picture != null ? _picture.height : 0,
                out _legacyCropScaleU,
                out _legacyCropScaleV,
                out _legacyCropOffsetU,
                out _legacyCropOffsetV);
            // Seeded as if the clone already shows _picture uncropped, so a first Apply with those
            // same values sets nothing.
            _mapState = new MaterialState
            {
                Texture = _picture,
                ScaleX = 1f,
                ScaleY = 1f,
                OffsetX = 0f,
                OffsetY = 0f
            };
            _sideState = new MaterialState
            {
                Texture = _picture,
                ScaleX = 1f,
                ScaleY = 1f,
                OffsetX = 0f,
                OffsetY = 0f
            };

            // Placed at the mean map vertex, so the sound comes from the middle of the screen.
            _sound = new ScreenAudio(
                _root.transform,
                "ShipMonitor",
                Average(ShipScreenGeometry.MapPositions),
                ScreenAudio.ShipMinDistance,
                ScreenAudio.ShipMaxDistance,
                false);
            AudioClip[] speech = Plugin.TvSpeech;
            _lineSeconds = new float[speech != null ? speech.Length : 0];
            for (int index = 0; index < _lineSeconds.Length; index++)
                _lineSeconds[index] = speech[index] != null ? speech[index].length : 0f;

            Plugin.Log.LogInfo("Locust ship monitors: built");
        }

        /// <summary>
        /// Follows StartOfRound.Instance to the map screen's renderer and mesh, and any null step
        /// yields a null mesh and false. Otherwise it returns true only when submeshes 1 and 2
        /// exist with eight vertices each and materialIndex is 1. The out values are set even when
        /// it returns false.
        /// </summary>
        internal static bool FindScreen(
            out MeshRenderer screen,
            out Mesh mesh)
        {
            StartOfRound round = StartOfRound.Instance;
            ManualCameraRenderer mapScreen = round != null ? round.mapScreen : null;
            screen = mapScreen != null ? mapScreen.mesh : null;
            MeshFilter mesh_filter = screen != null
                ? screen.GetComponent<MeshFilter>()
                : null;
            mesh = mesh_filter != null ? mesh_filter.sharedMesh : null;
            if (mesh == null) return false;
            int sub_meshes = mesh.subMeshCount;
            return ShipScreenGeometry.Matches(
                sub_meshes,
                mapScreen.materialIndex,
                sub_meshes > 1 ? mesh.GetSubMesh(1).vertexCount : 0,
                sub_meshes > 2 ? mesh.GetSubMesh(2).vertexCount : 0);
        }

        /// <summary>
        /// Builds one face from flat arrays: three floats per position and normal and two per UV,
        /// for ScreenVertices vertices. Each vertex moves along its normalized normal by push, and
        /// the normals are not stored on the mesh. The child renderer neither casts nor receives
        /// shadows.
        /// </summary>
        static MeshRenderer AddFace(
            Transform root,
            string name,
            int layer,
            float[] positions,
            float[] normals,
            float[] uvs,
            int[] triangles,
            float push,
            Material material,
            out Mesh mesh)
        {
            var vertices = new Vector3[ShipScreenGeometry.ScreenVertices];
            var coordinates = new Vector2[vertices.Length];
            for (int index = 0; index < vertices.Length; index++)
            {
                var normal = new Vector3(
                        normals[index * 3],
                        normals[index * 3 + 1],
                        normals[index * 3 + 2])
                    .normalized;
                vertices[index] = new Vector3(
                        positions[index * 3],
                        positions[index * 3 + 1],
                        positions[index * 3 + 2])
                    + normal * push;
                coordinates[index] = new Vector2(uvs[index * 2], uvs[index * 2 + 1]);
            }
            mesh = new Mesh
            {
                name = "LocustShipMonitor" + name,
                vertices = vertices,
                uv = coordinates,
                triangles = triangles
            };
            mesh.RecalculateBounds();
            var child = new GameObject(name) { layer = layer };
            child.transform.SetParent(root, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// Mean of the xyz triples in a flat array; for the eight map vertices it sums eight points
        /// and divides by 8.
        /// </summary>
        static Vector3 Average(float[] positions)
        {
            Vector3 sum = Vector3.zero;
            int count = positions.Length / 3;
            for (int index = 0; index < count; index++)
                sum += new Vector3(
                    positions[index * 3],
                    positions[index * 3 + 1],
                    positions[index * 3 + 2]);
            return sum / count;
        }

        /// <summary>
        /// Returns null with a reason, or a new view with refusal left null. The reasons are
        /// checked in order: the plugin with GeneralImprovementsGuid, then a missing or mismatched
        /// screen through WayOutRefusal, then a missing live material on the TV prefab.
        /// </summary>
        internal static ShipMonitorView TryCreate(string ownerId, out string refusal)
        {
            refusal = null;
            bool found = FindScreen(out MeshRenderer screen, out Mesh mesh);
            GameObject tv = Plugin.LocustTvPrefab;
            Transform liveScreen = tv != null
                ? tv.transform.Find(LocustTvView.ScreenLivePath)
                : null;
            Renderer liveRenderer = liveScreen != null
                ? liveScreen.GetComponent<Renderer>()
                : null;
            Material liveMaterial = liveRenderer != null
                ? liveRenderer.sharedMaterial
                : null;
            if (GeneralImprovementsLoaded)
                refusal = "GeneralImprovements is loaded";
            else if (mesh == null || !found)
                refusal = ShipDoorRules.WayOutRefusal(
                    mesh != null,
                    found,
                    true);
            else if (liveMaterial == null)
                refusal = "no live screen material on the TV prefab's VisualRoot/LocustTV/Screen2";
            if (refusal != null) return null;
            return new ShipMonitorView(ownerId, screen, liveMaterial);
        }

        /// <summary>
        /// The stage's start and the current time must come from the same clock, since their
        /// difference drives the flipbooks, speech and static.
        /// </summary>
        internal void Tick(
            MonitorStage stage,
            float flashCharge,
            double start,
            double now)
        {
            if (_disposed || _root == null) return;
            // Called on every live Tick, before the early return for hidden faces.
            _sound.Route();
            // Takeover stages hold the lease and scope, and leaving them releases both. If another
            // view held the scope, it is retried here once that view lets go.
            if (ShipDoorTimeline.RequiresTakeover(stage))
            {
                if (!_takeoverAcquired) AcquireTakeover();
                else if (_scopeWaiting && s_scopeOwner == null)
                    Plugin.Log.LogInfo("Locust ship monitors: scope " + OpenScope());
            }
            else if (_takeoverAcquired) ReleaseTakeover();
            // When IsAnyHeldAtOrAbove reports a lease at Priority or above, the faces hide and the
            // sound mutes, whatever the stage.
            bool safetyOwner =
                MonitorArbiter.IsAnyHeldAtOrAbove(MonitorPriority.Priority);
            bool visible =
                !safetyOwner && ShipDoorTimeline.ShowsOverlay(stage);
            if (visible != _renderersVisible)
            {
                _renderersVisible = visible;
                _mapRenderer.enabled = visible;
                _sideRenderer.enabled = visible;
            }
            if (safetyOwner != _safetyHidden)
            {
                _safetyHidden = safetyOwner;
                _sound.Mute(safetyOwner);
            }
            // Audio changes only on a stage transition, and this runs even while hidden. Any
            // speech stops first. Then flash hiss takes precedence over plain hiss, then
            // breathing; otherwise the loop stops.
            if (stage != _stage)
            {
                _stage = stage;
                _sound.StopVoice();
                if (ShipDoorTimeline.FlashHiss(stage))
                    _sound.PlayLoop(StaticNoise.Hiss, now, FlashHissVolume);
                else if (ShipDoorTimeline.Hiss(stage))
                    _sound.PlayLoop(StaticNoise.Hiss, now, StaticHissVolume);
                else if (ShipDoorTimeline.Breathes(stage))
                {
                    _sound.PlayLoop(Plugin.TvIdleLoop, now, 1f);
                    // Picks a speech line from the start time. When LineAt accepts the elapsed
                    // time for that line's length, its ago value lets Speak resume the line
                    // partway in.
                    int line = ShipDoorTimeline.PictureLine(
                        start,
                        _lineSeconds);
                    if (line >= 0
                        && ShipDoorTimeline.LineAt(
                            now - start,
                            _lineSeconds[line],
                            out double ago))
                        _sound.Speak(Plugin.TvSpeech[line], ago, 1f);
                }
                else _sound.StopLoop();
            }

            // Texture work is skipped while hidden; the audio above has already been updated.
            if (!visible)
                return;

            double age = now - start;
            TvFlipbookSample mapSample =
                ShipDoorTimeline.MapFlipbook(stage, flashCharge, age);
            ApplyMonitorSample(
                _mapMaterial,
                ref _mapState,
                in mapSample,
                true,
                start,
                now);
            TvFlipbookSample sideSample = ShipDoorTimeline.SideFlipbook(age);
            ApplyMonitorSample(
                _sideMaterial,
                ref _sideState,
                in sideSample,
                false,
                start,
                now);
        }

        /// <summary>
        /// Chooses a texture in three tiers: the stage's atlas with the cell crop composed in, else
        /// a static-noise frame picked from start and now, else the live picture. For the last two,
        /// the map face uses the legacy crop and the side face shows them uncropped.
        /// </summary>
        void ApplyMonitorSample(
            Material material,
            ref MaterialState state,
            in TvFlipbookSample sample,
            bool isMap,
            double start,
            double now)
        {
            Texture2D atlas = TvScreenAtlases.Get(sample.Stage);
            if (atlas != null)
            {
                TvScreenFlipbook.ComposeCrop(
                    in sample,
                    _cellCropScaleU,
                    _cellCropScaleV,
                    _cellCropOffsetU,
                    _cellCropOffsetV,
                    out float scaleX,
                    out float scaleY,
                    out float offsetX,
                    out float offsetY);
                state.Apply(
                    material,
                    atlas,
                    scaleX,
                    scaleY,
                    offsetX,
                    offsetY);
                return;
            }
            if (sample.Stage == TvScreenStage.Static)
            {
                Texture2D frame = StaticNoise.Frames[
                    BroadcastRules.StaticFrame(start, now)];
                if (isMap)
                    state.Apply(
                        material,
                        frame,
                        _legacyCropScaleU,
                        _legacyCropScaleV,
                        _legacyCropOffsetU,
                        _legacyCropOffsetV);
                else
                    state.Apply(material, frame, 1f, 1f, 0f, 0f);
                return;
            }
            if (isMap)
                state.Apply(
                    material,
                    _picture,
                    _legacyCropScaleU,
                    _legacyCropScaleV,
                    _legacyCropOffsetU,
                    _legacyCropOffsetV);
            else
                state.Apply(material, _picture, 1f, 1f, 0f, 0f);
        }

        /// <summary>
        /// The flag is set first, so a refused lease is not requested again until the takeover
        /// stage ends. Invalid or Occupied outcomes keep no lease, but the scope is opened
        /// regardless.
        /// </summary>
        void AcquireTakeover()
        {
            _takeoverAcquired = true;
            _lease = MonitorArbiter.Acquire(
                new MonitorLeaseRequest(
                    _ownerId,
                    "monitor.wall",
                    MonitorPriority.Controlling,
                    null,
                    0f,
                    false,
                    "The Locust ship door"),
                out MonitorLeaseOutcome outcome);
            if (outcome == MonitorLeaseOutcome.Invalid
                || outcome == MonitorLeaseOutcome.Occupied)
                _lease = null;
            Plugin.Log.LogInfo(
                "Locust ship monitors: takeover acquired (lease "
                + outcome + ", scope " + OpenScope() + ")");
        }

        /// <summary>
        /// Ends the external takeover only if this instance began it, so releasing one view cannot
        /// end another's. It then returns the lease if one is held.
        /// </summary>
        void ReleaseTakeover()
        {
            _takeoverAcquired = false;
            _scopeWaiting = false;
            if (ReferenceEquals(s_scopeOwner, this))
            {
                s_scopeOwner = null;
                ShipSystemsServices.EndExternalMonitorTakeover();
            }
            if (_lease != null)
            {
                MonitorArbiter.Release(_lease);
                _lease = null;
            }
        }

        /// <summary>
        /// Returns a word for the log. When a takeover is already active, waiting is set only if
        /// some view owns it, so a takeover begun elsewhere is never retried.
        /// </summary>
        string OpenScope()
        {
            _scopeWaiting = false;
            if (ShipSystemsServices.IsExternalMonitorTakeoverActive)
            {
                _scopeWaiting = s_scopeOwner != null;
                return "already open";
            }
            if (!ShipSystemsServices.BeginExternalMonitorTakeover())
                return "unavailable";
            s_scopeOwner = this;
            return "opened";
        }

        #region Teardown

        /// <summary>
        /// Runs at most once and releases the takeover before destroying objects. The meshes and
        /// materials were made with new and are not children of the root, so each is destroyed
        /// explicitly.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseTakeover();
            _sound.StopVoice();
            _sound.StopLoop();
            if (_root != null) Object.Destroy(_root);
            if (_mapMesh != null) Object.Destroy(_mapMesh);
            if (_sideMesh != null) Object.Destroy(_sideMesh);
            if (_mapMaterial != null) Object.Destroy(_mapMaterial);
            if (_sideMaterial != null) Object.Destroy(_sideMaterial);
            Plugin.Log.LogInfo("Locust ship monitors: removed");
        }

        #endregion
    }

    internal static class ShipScreenGeometry
    {
        internal const int MapSubmesh = 1;
        internal const int SideSubmesh = 2;
        internal const int ScreenVertices = 8;
        internal const float PushMeters = 0.004f;

        /// <summary>
        /// Needs more than two submeshes, materialIndex equal to 1, and eight vertices in both
        /// submesh 1 and submesh 2.
        /// </summary>
        internal static bool Matches(
            int subMeshCount,
            int materialIndex,
            int mapVertices,
            int sideVertices)
        {
            return subMeshCount > SideSubmesh
                && materialIndex == MapSubmesh
                && mapVertices == ScreenVertices
                && sideVertices == ScreenVertices;
        }

        /// <summary>
        /// Centred crop that fits a width-by-height image to MapAspect. 1920 by 1080 (aspect 1.778)
        /// is wider, so scaleU is about 0.739 and offsetU about 0.130. A square cell is taller,
        /// giving scaleV about 0.761 and offsetV about 0.120. Zero or negative sizes leave no crop.
        /// </summary>
        internal static void PictureCrop(
            int width,
            int height,
            out float scaleU,
            out float scaleV,
            out float offsetU,
            out float offsetV)
        {
            scaleU = 1f;
            scaleV = 1f;
            offsetU = 0f;
            offsetV = 0f;
            if (width <= 0 || height <= 0) return;
            float aspect = (float)width / height;
            if (aspect > MapAspect)
            {
                scaleU = MapAspect / aspect;
                offsetU = (1f - scaleU) / 2f;
            }
            else if (aspect < MapAspect)
            {
                scaleV = aspect / MapAspect;
                offsetV = (1f - scaleV) / 2f;
            }
        }

        internal const float MapAspect = 1.3141762f;

        internal const float EndRootX = 8.795f;
        internal const float EndRootY = -0.042f;
        internal const float EndRootZ = -7.169f;
        internal const float DropX = -1.001f;
        internal const float DropY = 0f;
        internal const float DropZ = -0.057f;
        internal const float Yaw = 258.69f;

        /// <summary>
        /// Eight xyz triples in the screen's local space, in the vertex order that the normal, UV
        /// and triangle arrays also use.
        /// </summary>
        internal static readonly float[] MapPositions =
        {
            0.0561f, -0.1838f, -0.6608f,
            -0.0604f, -0.3978f, 0.3455f,
            0.0561f, -0.1838f, 0.5362f,
            -0.0604f, -0.3978f, -0.4701f,
            -0.2074f, -1.7348f, -0.6608f,
            -0.2457f, -1.4885f, 0.3455f,
            -0.2074f, -1.7348f, 0.5363f,
            -0.2457f, -1.4885f, -0.4701f
        };

        internal static readonly float[] MapNormals =
        {
            -0.922f, 0.344f, -0.176f, -0.947f, 0.283f, 0.153f,
            -0.922f, 0.344f, 0.176f, -0.947f, 0.283f, -0.153f,
            -0.985f, -0.019f, -0.173f, -0.987f, 0.049f, 0.154f,
            -0.985f, -0.019f, 0.173f, -0.987f, 0.049f, -0.154f
        };

        internal static readonly float[] MapUvs =
        {
            1f, 0f, 0.8535f, 0.8408f, 1f, 1f, 0.8535f, 0.1593f,
            0f, 0f, 0.1501f, 0.8408f, 0f, 1f, 0.1501f, 0.1593f
        };

        /// <summary>
        /// Ten triangles, written as thirty indices into the eight map vertices.
        /// </summary>
        internal static readonly int[] MapTriangles =
        {
            0, 1, 2, 0, 3, 1, 4, 3, 0, 2, 1, 5,
            3, 5, 1, 2, 5, 6, 6, 7, 4, 4, 7, 3,
            6, 5, 7, 3, 7, 5
        };

        /// <summary>
        /// Same layout as the map arrays: eight xyz triples, eight normals, eight UV pairs and ten
        /// triangles.
        /// </summary>
        internal static readonly float[] SidePositions =
        {
            0.0375f, 0.1865f, -0.6608f,
            0.0375f, 0.1865f, 0.5362f,
            -0.1035f, 0.3853f, 0.3455f,
            -0.1035f, 0.3853f, -0.4701f,
            -0.4048f, 1.6753f, -0.6608f,
            -0.4145f, 1.4319f, 0.3455f,
            -0.4048f, 1.6753f, 0.5362f,
            -0.4145f, 1.4319f, -0.4701f
        };

        internal static readonly float[] SideNormals =
        {
            -0.87f, -0.45f, -0.18f, -0.87f, -0.45f, 0.18f,
            -0.91f, -0.39f, 0.15f, -0.91f, -0.39f, -0.15f,
            -0.98f, -0.1f, -0.18f, -0.97f, -0.16f, 0.15f,
            -0.98f, -0.1f, 0.18f, -0.97f, -0.16f, -0.15f
        };

        internal static readonly float[] SideUvs =
        {
            0f, 0f, 0f, 1f, 0.1486f, 0.8408f, 0.1486f, 0.1593f,
            1f, 0f, 0.8516f, 0.8408f, 1f, 1f, 0.8516f, 0.1593f
        };

        internal static readonly int[] SideTriangles =
        {
            0, 1, 2, 0, 2, 3, 4, 0, 3, 1, 5, 2,
            3, 2, 5, 1, 6, 5, 6, 4, 7, 4, 3, 7,
            6, 7, 5, 3, 5, 7
        };
    }
}
