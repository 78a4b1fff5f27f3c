/*
 * Builds the simulated region as a Unity scene and draws it every frame: land, forests, grass,
 * birds, town centres, buildings with smoke and lit windows, lamps, and walking townsfolk. Rebuild
 * tears down and re-creates everything under one root object when the session resets or any town
 * reaches a new epoch. RebuildBuildings refills the building, glow and smoke batches when a day
 * passes or a town plan's version changes, while UpdatePeople refills the crowd batches and the
 * _drawn list every frame from the households. Update then pushes territory and road data to the
 * ground shader and draws each batch against the main camera. Query methods such as PersonAt,
 * NearestTree and TownAt read what the last build or frame left behind.
 */
using System.Collections.Generic;
using TheGreatGame.Client.UI;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using UnityEngine;

namespace TheGreatGame.Client.View
{
    /// <summary>
    /// Renders the world from the simulation's state.
    /// In domestic play this is what you see below: the kingdom, its towns, its people.
    /// </summary>
    public sealed class WorldView : MonoBehaviour
    {
        /// <summary>The land. Null until built.</summary>
        public Land3D Land { get; private set; }

        /// <summary>The town plans drawn over the land.</summary>
        public PlanOverlay Overlay { get; private set; }

        /// <summary>One plan per town, by settlement.</summary>
        readonly Dictionary<Settlement, TownLayout> _towns = new Dictionary<Settlement, TownLayout>();

        /// <summary>
        /// Throws KeyNotFoundException for a settlement that had no layout at the last Rebuild,
        /// since the dictionary indexer is used directly; layouts exist only for settlements
        /// present when Rebuild ran.
        /// </summary>
        public TownLayout Town(Settlement s) { return _towns[s]; }

        /// <summary>
        /// Upper bound on the trees PlantForests places; its loop samples at most eight times this
        /// many spots, so steep, watery or town-covered land can end up with fewer.
        /// </summary>
        const int TreeCount = 9000;
        /// <summary>Beyond this nobody is drawn.</summary>
        const float PeopleDistance = 500f;
        /// <summary>Closer than this a crowd member gets its full model; farther, its far one.</summary>
        const float PeopleNear = 90f;

        /// <summary>How far a town's territory reaches on the ground.</summary>
        public const float TerritoryRadius = 520f;

        /// <summary>
        /// Both accessors read the singletons on every use rather than caching them, so a new
        /// session or kit is seen at once; Kit may be null, and the callers here check it before
        /// use.
        /// </summary>
        static GameSession Game { get { return GameSession.Instance; } }
        static ArtSet Kit { get { return ArtSet.Current; } }

        /// <summary>
        /// Built by Rebuild over the land with whatever grass clumps load, and drawn in Update only
        /// when present.
        /// </summary>
        Grass _grass;
        /// <summary>
        /// Disposed and recreated on each Rebuild and disposed again in OnDestroy; PaintTerritories
        /// feeds it the layouts every frame.
        /// </summary>
        PlanGround _planGround;
        /// <summary>
        /// Created in Rebuild with the town centres and drawn by Update without a null check, so
        /// Rebuild must have run before the first Update, which calling it from Start ensures.
        /// </summary>
        Birds _birds;
        /// <summary>
        /// Parent of every GameObject Rebuild creates, the lamp lights included; destroying it
        /// removes them all at once.
        /// </summary>
        Transform _root;
        /// <summary>
        /// Taken from Camera.main in Update until one exists; batches are drawn against it and
        /// people are culled by distance from it, or from the origin when it is missing.
        /// </summary>
        Camera _camera;
        /// <summary>
        /// Looked up lazily from the camera in PaintTerritories; its view mode decides whether the
        /// territories fade.
        /// </summary>
        CameraRig _rig;

        /// <summary>
        /// _static holds town centres, posts and lanterns and is cleared only by Rebuild; _nature
        /// holds forests, rocks and bushes, also filled once per Rebuild; _buildings is cleared and
        /// refilled by RebuildBuildings whenever plans change or a day passes.
        /// </summary>
        readonly BatchSet _static = new BatchSet(true);
        readonly CellSet _nature = new CellSet(350f, true, false) { NearDistance = 320f };
        readonly CellSet _buildings = new CellSet(120f, true, true) { NearDistance = 130f };

        // Workplaces whose fires smoke hard, and those that only curl.
        static readonly HashSet<WorkplaceDef> Furnaces = new HashSet<WorkplaceDef>
            { Catalog.CharcoalKiln, Catalog.Brickworks, Catalog.Tilery, Catalog.LimeKiln,
              Catalog.Glassworks, Catalog.Bloomery };
        /// <summary>
        /// Used by Workshop: a def in Furnaces gets dense dark smoke (size 3.6, darkness 0.75,
        /// twelve puffs), one in Hearths lighter smoke (3.0, 0.3, ten puffs); a working workshop in
        /// neither set, and every idle one, gets none.
        /// </summary>
        static readonly HashSet<WorkplaceDef> Hearths = new HashSet<WorkplaceDef>
            { Catalog.Pottery, Catalog.Bakery, Catalog.Brewery, Catalog.Toolsmith,
              Catalog.Weaponsmith, Catalog.Armorer };

        /// <summary>
        /// Chosen by person id modulo five for the capsule figures drawn when the kit has no folk
        /// models.
        /// </summary>
        static readonly Color[] Clothes =
            { Art.Rgb(70, 90, 140), Art.Rgb(120, 80, 60), Art.Rgb(90, 110, 70),
              Art.Rgb(150, 130, 90), Art.Rgb(110, 60, 80) };
        /// <summary>
        /// Capsule colour for members of a town's retinue when crowd models are missing.
        /// </summary>
        static readonly Color SoldierRed = Art.Rgb(170, 40, 40);

        /// <summary>The seed a plot was drawn with, so a site rebuilds over the same look.</summary>
        readonly Dictionary<Vector3, int> _plotSeed = new Dictionary<Vector3, int>();
        /// <summary>
        /// Same layouts as _towns, kept in settlement order; Update sums their plan versions and
        /// PaintTerritories hands them to the plan ground.
        /// </summary>
        readonly List<TownLayout> _layouts = new List<TownLayout>();
        /// <summary>
        /// Sum of every layout's plan version as seen last frame; when the new sum differs, Update
        /// marks the buildings for rebuilding.
        /// </summary>
        int _planVersions = -1;

        /// <summary>
        /// _people takes near crowd meshes or capsules and _peopleFar the far meshes beyond
        /// PeopleNear, both refilled every frame by UpdatePeople; _glow and _smoke are refilled
        /// together with the buildings.
        /// </summary>
        readonly BatchSet _people = new BatchSet(true);
        readonly BatchSet _peopleFar = new BatchSet(false);
        readonly BatchSet _glow = new BatchSet(false);
        readonly BatchSet _smoke = new BatchSet(false);
        /// <summary>
        /// Each entry pairs a light with its full-night intensity and a noise seed; UpdateLamps
        /// scales that intensity by the atmosphere's lamp level every frame.
        /// </summary>
        readonly List<(Light light, float strength, float flickerSeed)> _lamps = new List<(Light, float, float)>();
        /// <summary>
        /// Set by the DayPassed event, by Rebuild and by a change in plan versions; Update consumes
        /// it, so buildings are rebuilt at most once per frame.
        /// </summary>
        bool _dirty = true;

        /// <summary>
        /// Eight fixed slots matching the arrays handed to the ground shader; PaintTerritories
        /// fills the first slots and sends the counts of filled town and road slots alongside.
        /// </summary>
        readonly Vector4[] _townPos = new Vector4[8];
        readonly Vector4[] _townColor = new Vector4[8];
        readonly Vector4[] _roads = new Vector4[8];
        /// <summary>
        /// Current territory opacity, eased every frame toward 1, or toward 0.15 in the lord view.
        /// </summary>
        float _territoryAlpha = 1f;

        /// <summary>Everyone drawn this frame, and where.</summary>
        readonly List<(Person person, Settlement town, Vector3 at)> _drawn =
            new List<(Person, Settlement, Vector3)>();
        /// <summary>
        /// Street networks per layout, built on first use by RoutesOf and rebuilt when a plan's
        /// roads version moves on.
        /// </summary>
        readonly Dictionary<TownLayout, TownRoutes> _routes = new Dictionary<TownLayout, TownRoutes>();
        /// <summary>
        /// Cached walk per person, with the two ends and the routes version it was computed for;
        /// cleared whenever any town's routes or the buildings are rebuilt.
        /// </summary>
        readonly Dictionary<Person, (Vector3 from, Vector3 to, int version, Walk walk)> _walks =
            new Dictionary<Person, (Vector3, Vector3, int, Walk)>();

        public int PeopleDrawn { get { return _people.Count + _peopleFar.Count; } }
        public int BuildingsDrawn { get { return _buildings.Count; } }

        /// <summary>
        /// Subscribes before the first Rebuild so a day or reset raised afterwards is not missed;
        /// Rebuild must run here because Update indexes _towns and draws _birds directly.
        /// </summary>
        void Start()
        {
            Game.DayPassed += MarkDirty;
            Game.Reset += Rebuild;
            Rebuild();
        }

        /// <summary>
        /// Removes the same two handlers Start added; when the session is already gone it returns
        /// before disposing the plan ground.
        /// </summary>
        void OnDestroy()
        {
            if (Game == null) return;
            Game.DayPassed -= MarkDirty;
            Game.Reset -= Rebuild;
            _planGround?.Dispose();
        }

        /// <summary>
        /// Defers the building rebuild to the next Update, so several events in one frame cost a
        /// single rebuild.
        /// </summary>
        void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Tears the whole region down and builds it again from the world: land, layouts, town
        /// centres, forests, birds and grass. Caches keyed by settlements, layouts or plot
        /// positions are cleared first because their keys belong to the old world. Towns must exist
        /// before PlantForests and Grass, whose placement rules read _towns.
        /// </summary>
        void Rebuild()
        {
            // Unity defers Destroy to the end of the frame, but the new root is a separate object,
            // so old and new pieces never share a parent.
            if (_root != null) Destroy(_root.gameObject);
            _root = new GameObject("Region").transform;
            _towns.Clear();
            _layouts.Clear();
            _centreEpoch.Clear();
            _plotSeed.Clear();
            _planGround?.Dispose();
            // Sized to this world's settlement count; the previous one was disposed just above.
            _planGround = new PlanGround(Game.World.Settlements.Count);
            _routes.Clear();
            _static.Clear();
            _nature.Clear();
            _trees.Clear();
            // The lights these entries point to lived under the old root, so the list is emptied
            // rather than reused.
            _lamps.Clear();

            Land = new Land3D(Game.World);
            Land.Build(_root);
            Overlay = new PlanOverlay(Land);
            // Batch bounds span the land from 100 m under Land.Min to 600 m over Land.Max.
            Batch.WorldBounds.SetMinMax(Land.Min - Vector3.up * 100f, Land.Max + Vector3.up * 600f);

            foreach (var s in Game.World.Settlements)
            {
                // Each layout is anchored at the settlement's centre point dropped onto the
                // ground.
                var layout = new TownLayout(s, Land.OnGround(Land3D.Center(s)));
                _towns[s] = layout;
                _layouts.Add(layout);
                // The epoch is recorded next to the centre built for it; Update compares it with
                // the live epoch each frame and rebuilds the region when they differ.
                AddTownCentre(layout, s.Epoch);
                _centreEpoch[s] = s.Epoch;
            }
            // Runs only after every layout exists, since NearTownOrRoad keeps forest off the towns
            // and roads it finds in _towns.
            PlantForests();

            var centres = new List<Vector3>();
            foreach (var t in _towns.Values) centres.Add(t.Center);
            _birds = new Birds(Land, centres);

            var clumps = new List<Model>();
            if (Kit != null && Kit.GrassClumps != null)
                foreach (var prefab in Kit.GrassClumps)
                {
                    // Clumps that fail to load or have no parts are skipped; with none at all,
                    // Grass receives an empty list.
                    var m = Model.Of(prefab, Art.Meadow, "meadow", 0);
                    if (m != null && m.Parts.Count > 0) clumps.Add(m);
                }
            // InTownOrOnRoad tells Grass where to leave the ground bare; it reads _towns, which is
            // complete by now.
            _grass = new Grass(Land, clumps, InTownOrOnRoad);
            // Buildings are not drawn here; the dirty flag hands them to the next Update.
            _dirty = true;
        }

        /// <summary>
        /// Builds a transform that stands a model on the ground at a point, turned by rot and
        /// scaled uniformly so its wider horizontal side equals footprint. Without grow the scale
        /// is capped at 1, so small models keep their native size: bounds 20 by 8 with footprint 10
        /// give 0.5, while bounds 5 by 3 give 2 only when grow is set. Sides under 0.1 count as
        /// 0.1, which avoids dividing by zero.
        /// </summary>
        Matrix4x4 Fit(Model model, Vector3 at, Quaternion rot, float footprint, bool grow = false)
        {
            var b = model.Bounds;
            float fit = footprint / Mathf.Max(0.1f, Mathf.Max(b.size.x, b.size.z));
            if (!grow) fit = Mathf.Min(1f, fit);
            Vector3 ground = Land.OnGround(at);
            // The model's bottom centre, scaled; subtracting it after rotation puts that point,
            // not the model's pivot, on the ground.
            var centre = new Vector3(b.center.x, b.min.y, b.center.z) * fit;
            return Matrix4x4.TRS(ground - rot * centre, rot, Vector3.one * fit);
        }

        /// <summary>The epoch each town centre was built for; a change rebuilds the region.</summary>
        readonly Dictionary<Settlement, int> _centreEpoch = new Dictionary<Settlement, int>();

        /// <summary>
        /// Builds a town's centre into _static: the first of pavilion, seat, castle, stacked keep,
        /// single keep or primitive keep that the kit and the epoch's style provide, then the
        /// market fire, then posts with lanterns. With no kit open, every piece falls back to
        /// primitives. Each call adds eleven lamps: one over the market and one per post.
        /// </summary>
        void AddTownCentre(TownLayout t, int epoch)
        {
            var kit = ArtSet.Current;          // null until the kit has been opened
            var style = kit?.StyleFor(epoch);

            // Castle, pavilion and seat all come from the epoch's style; with no kit or no style
            // for the epoch, all three are null.
            var castle = style != null ? style.Castle : null;

            if (style?.Pavilion != null)
            {
                var pav = Model.Of(style.Pavilion);
                // Every centre model faces 90° about Y; the pavilion alone may be scaled up to
                // reach its 15 m footprint.
                _static.Add(pav, Fit(pav, t.Keep, Quaternion.Euler(0, 90, 0), 15f, grow: true));
                RaiseBanners(t, style.Banners, 10.5f);
            }
            else if (style?.Seat != null)
            {
                var seat = Model.Of(style.Seat, Art.LitWindows, "lit");
                _static.Add(seat, Fit(seat, t.Keep, Quaternion.Euler(0, 90, 0), 18f));
                RaiseBanners(t, style.Banners, 12.5f);
            }
            else if (castle != null)
            {
                // The town centre becomes the castle of its age, on the footprint of a courtyard.
                var castleModel = Model.Of(castle, Art.LitWindows, "lit");
                // At 34 m the castle is the widest centre; like the seat and the single keep, it
                // is only ever scaled down.
                _static.Add(castleModel, Fit(castleModel, t.Keep, Quaternion.Euler(0, 90, 0), 34f));
            }
            else if (kit != null && kit.KeepStack != null && kit.KeepStack.Length > 0)
            {
                // The condition above guarantees at least one piece, which StackKeep relies on
                // when it reads pieces[0].
                StackKeep(t, kit.KeepStack);
            }
            else if (kit != null && kit.Keep != null)
            {
                var keep = Model.Of(kit.Keep, Art.LitWindows, "lit");
                _static.Add(keep, Fit(keep, t.Keep, Quaternion.Euler(0, 90, 0), 24f));
            }
            else
            {
                // Reached when nothing above applies, including whenever no kit is open.
                PrimitiveKeep(t);
            }

            // The market: a fire to gather round.
            if (kit != null && kit.Stalls != null && kit.Stalls.Length > 0) PackMarket(t, kit);
            else PrimitiveMarket(t);

            // The town's brightest lamp, strength 30 over 36 m, two metres above the market fire.
            AddLamp(t.Market + new Vector3(0, 2, 0), strength: 30f, range: 36f);

            // Four corners of a square roughly 88 m across around the town centre; each gets a
            // post in the loop below.
            var wall = new[] { t.Center + new Vector3(-45.5f, 0, -45.5f), t.Center + new Vector3(42.5f, 0, -45.5f),
                               t.Center + new Vector3(-45.5f, 0, 42.5f), t.Center + new Vector3(42.5f, 0, 42.5f) };

            // Posts and lanterns.
            foreach (var corner in new[]
                { t.Market + new Vector3(-16, 0, -18), t.Market + new Vector3(16, 0, -18),
                  t.Market + new Vector3(-16, 0, 18), t.Market + new Vector3(16, 0, 18),
                  t.Keep + new Vector3(14.8f, 0, 6), t.Keep + new Vector3(14.8f, 0, -6),
                  wall[0], wall[1], wall[2], wall[3] })
            {
                // Ten posts in all: four at the market's corners, two flanking the keep's front
                // and four at the square's corners. Each gets a 4 m wooden post, a lantern cube on
                // top and a weaker lamp of strength 12 over 24 m.
                Vector3 at = Land.OnGround(corner);
                _static.Add(Art.Cylinder, Art.Rgb(64, 50, 40), at + Vector3.up * 2f, Quaternion.identity, new Vector3(0.25f, 2f, 0.25f));
                _static.Add(Art.Cube, Art.Lantern, at + Vector3.up * 4.25f, Quaternion.identity, new Vector3(0.55f, 0.7f, 0.55f));
                AddLamp(at + Vector3.up * 4.6f, strength: 12f, range: 24f);
            }
        }

        /// <summary>Two banners either side of the keep's gate, sized to a fixed height.</summary>
        void RaiseBanners(TownLayout t, GameObject[] banners, float ahead)
        {
            // No banners in the style means none are raised. Otherwise two are placed ahead metres
            // out from the keep along X, one on each side, 5.5 m off the keep's axis.
            if (banners == null) return;
            for (int i = 0; i < 2; i++)
            {
                var banner = Model.Of(ArtSet.Pick(banners, i));
                // A banner that fails to load is skipped alone, so the other can still stand.
                if (banner == null || banner.Parts.Count == 0) continue;
                // Scaled from height rather than width: a banner 13 m tall is halved to stand 6.5
                // m, and heights under 0.5 count as 0.5.
                float fit = 6.5f / Mathf.Max(0.5f, banner.Bounds.size.y);
                Vector3 ground = Land.OnGround(t.Keep + new Vector3(ahead, 0,
                    i == 0 ? -5.5f : 5.5f));
                var rot = Quaternion.Euler(0, 90, 0);
                var centre = new Vector3(banner.Bounds.center.x, banner.Bounds.min.y,
                    banner.Bounds.center.z) * fit;
                _static.Add(banner, Matrix4x4.TRS(ground - rot * centre, rot, Vector3.one * fit));
            }
        }

        /// <summary>Stands a keep up out of its pieces, each on top of the one below it, all
        /// scaled as one to the bottom piece's footprint.</summary>
        void StackKeep(TownLayout t, GameObject[] pieces)
        {
            // pieces[0] sets the scale for the whole stack: its wider side is made 15 m, with
            // sides under 1 m counted as 1, and every piece uses the same factor so the pieces
            // stay in proportion.
            var bottom = Model.Of(pieces[0]);
            float fit = 15f / Mathf.Max(1f, Mathf.Max(bottom.Bounds.size.x, bottom.Bounds.size.z));
            Vector3 ground = Land.OnGround(t.Keep);
            float height = 0f;
            var rot = Quaternion.Euler(0, 90, 0);
            // The torch radius comes from the second piece where there is one, else the first,
            // taken as its scaled half-width on X.
            float bottomHalf = Model.Of(pieces[Mathf.Min(1, pieces.Length - 1)]).Bounds.extents.x * fit;
            foreach (var prefab in pieces)
            {
                var model = Model.Of(prefab, Art.LitWindows, "lit");
                var b = model.Bounds;
                var centre = new Vector3(b.center.x, b.min.y, b.center.z) * fit;
                // Each piece's base is lifted to the top of the ones below, with the same
                // base-centre correction Fit uses. With fit 0.5 and pieces 10 and 8 tall, the
                // second starts at 4.85 and the stack ends at 8.73, since each rise is 97% of a
                // piece's scaled height.
                _static.Add(model, Matrix4x4.TRS(ground + Vector3.up * height - rot * centre,
                    rot, Vector3.one * fit));
                height += b.size.y * fit * 0.97f;     // pieces settle slightly into each other
            }

            // Torches at the corners of the keep.
            for (int i = 0; i < 4; i++)
            {
                // Four torches at 45°, 135°, 225° and 315°, at 62% of the finished stack's height,
                // set just inside the half-width found above.
                var lrot = Quaternion.Euler(0, 45 + i * 90, 0);
                _static.Add(Art.Cube, Art.Window,
                    ground + Vector3.up * (height * 0.62f) + lrot * (Vector3.right * (bottomHalf - 0.05f)),
                    lrot, new Vector3(0.3f, 1.6f, 0.9f));
            }
        }

        /// <summary>The market's brazier and its fire.</summary>
        void PackMarket(TownLayout t, ArtSet kit)
        {
            // A kit without a brazier leaves the market with no fire model, even though this path
            // is taken because the kit has stalls.
            if (kit.Brazier == null) return;
            var brazier = Model.Of(kit.Brazier);
            var bm = Fit(brazier, t.Market, Quaternion.identity, 2.2f);
            _static.Add(brazier, bm);
            // The brazier's top in world space, found by pushing its bounds' highest point through
            // its own matrix; the flame sphere sits 0.15 below it at the market's centre.
            float top = bm.MultiplyPoint3x4(new Vector3(0,
                brazier.Bounds.max.y, 0)).y;
            _static.Add(Art.Sphere, Art.Lantern,
                new Vector3(t.Market.x, top - 0.15f, t.Market.z), Quaternion.identity,
                new Vector3(0.45f, 0.30f, 0.45f));
        }

        /// <summary>The market's stalls, then its props, then its centrepiece.</summary>
        void DrawMarket(TownLayout t, Settlement s)
        {
            // Called for each town on every RebuildBuildings, into _buildings rather than _static,
            // so stalls and props follow population; when it returns early, the primitive market
            // already in _static stands in their place.
            var kit = ArtSet.Current;
            if (kit == null || kit.Stalls == null || kit.Stalls.Length == 0) return;

            var style = kit.StyleFor(s.Epoch);
            // Stall set: the epoch style's own when it has one, else the kit's.
            var stallsSet = ArtSet.Or(style?.Stalls, kit.Stalls);

            // More stalls as the town grows.
            int count = StallCount(s);
            // Stall i stands at StallSpots[i]; StallCount never exceeds that array's length.
            for (int i = 0; i < count; i++)
            {
                var (at, rotY) = StallSpots[i];
                // Index i * 7 + epoch varies the models from slot to slot and shifts all of them
                // when the town enters a new epoch.
                var prefab = ArtSet.Pick(stallsSet, i * 7 + s.Epoch);
                var stall = Model.Of(prefab);
                if (stall == null || stall.Parts.Count == 0) continue;
                _buildings.Add(stall, Far(prefab, false),
                    Fit(stall, t.Market + new Vector3(at.x, 0f, at.y),
                        Quaternion.Euler(0, rotY, 0), 6f));
            }

            // The market's props, spaced loosely so there is room to walk.
            if (kit.Props != null)
            {
                // Two props plus one per 40 people, at most six: 100 people give four.
                int props = Mathf.Min(2 + s.Population / 40, 6);
                for (int i = 0; i < props; i++)
                {
                    var prefab = ArtSet.Pick(kit.Props, i * 3 + s.Epoch);
                    var model = Model.Of(prefab);
                    if (model == null || model.Parts.Count == 0) continue;
                    // i * 11 % 28 is evaluated before the addition, so x runs -14, -3, 8, -9, 2,
                    // 13 for i from 0 to 5, while z alternates between the market's two sides at
                    // ±17.
                    Vector3 at = t.Market + new Vector3(-14f + i * 11f % 28f, 0f,
                        i % 2 == 0 ? -17f : 17f);
                    _buildings.Add(model, Far(prefab, false),
                        Fit(model, at, Quaternion.Euler(0, i * 70f + 20f, 0), 4f));
                }
            }

            // The centrepiece: the epoch's own where it has one, else the well.
            var heart = style?.MarketCentre ?? kit.Well;
            // A kit well is fitted to 4 m and an epoch centrepiece to 7 m, both 12 m along X from
            // the market's middle and both allowed to grow.
            if (heart != null)
            {
                var well = Model.Of(heart);
                if (well != null && well.Parts.Count > 0)
                    _buildings.Add(well, Far(heart, false),
                        Fit(well, t.Market + new Vector3(12f, 0f, 0),
                            Quaternion.identity, heart == kit.Well ? 4f : 7f, grow: true));
            }
        }

        static int StallCount(Settlement s)
        {
            // Three stalls plus one per 18 people, kept between 3 and the twelve spots: 90 people
            // give 8, and 200 give 12.
            return Mathf.Clamp(3 + s.Population / 18, 3, StallSpots.Length);
        }

        /// <summary>Where a shopper stands: a spot at or beside a stall, facing it.</summary>
        static Vector3 ShopperSpot(TownLayout t, Settlement s, uint seed, out Quaternion facing)
        {
            // The low bits pick one of the stalls currently drawn, so shoppers only gather at
            // stalls that exist.
            var (at, rotY) = StallSpots[seed % (uint)StallCount(s)];
            var rot = Quaternion.Euler(0, rotY, 0);
            // Bits 8 to 15 give a sideways offset of -1.5 to 1.5 m, and bits 16 to 23 a distance
            // of 3.8 to 5.3 m out along the stall's facing.
            float side = ((seed >> 8) & 0xFF) / 255f * 3f - 1.5f;
            float depth = 3.8f + ((seed >> 16) & 0xFF) / 255f * 1.5f;
            // Turned 180° from the stall's own facing so the shopper looks back at it, with a tilt
            // of up to ±18° that follows the sideways offset.
            facing = rot * Quaternion.Euler(0, 180f + side * 12f, 0);
            return t.Market + new Vector3(at.x, 0, at.y) + rot * new Vector3(side, 0, depth);
        }

        /// <summary>
        /// Primitive keep: a stone drum with a cone roof, four low walls 11 m out on each side, and
        /// four window strips set between them at 45°.
        /// </summary>
        void PrimitiveKeep(TownLayout t)
        {
            _static.Add(Art.Cylinder, Art.Rgb(150, 146, 136), t.Keep + Vector3.up * 8f, Quaternion.identity, new Vector3(9f, 8f, 9f));
            _static.Add(Art.Cone, Art.Rgb(120, 52, 40), t.Keep + Vector3.up * 16f, Quaternion.identity, new Vector3(11f, 7f, 11f));
            for (int i = 0; i < 4; i++)
            {
                var rot = Quaternion.Euler(0, i * 90, 0);
                _static.Add(Art.Cube, Art.Rgb(140, 136, 126), t.Keep + rot * new Vector3(0f, 1.5f, 11f), rot, new Vector3(22f, 3f, 1f));
                var lampRot = Quaternion.Euler(0, i * 90 + 45, 0);
                _static.Add(Art.Cube, Art.Window, t.Keep + lampRot * new Vector3(4.45f, 11f, 0f), lampRot, new Vector3(0.2f, 1.5f, 0.8f));
            }
        }

        /// <summary>
        /// Primitive market: a paved square, six stalls in two rows of three at x -9, 0, 9 and z
        /// ±9, a ring of eight stones 1.8 m out, three logs tilted 80°, and a glowing sphere for
        /// the fire.
        /// </summary>
        void PrimitiveMarket(TownLayout t)
        {
            _static.Add(Art.Cube, Art.Rgb(118, 110, 98), t.Market + Vector3.up * 0.1f, Quaternion.identity, new Vector3(30f, 0.2f, 34f));
            for (int i = 0; i < 6; i++)
            {
                var at = t.Market + new Vector3(-9f + (i % 3) * 9f, 1.2f, i < 3 ? -9f : 9f);
                _static.Add(Art.Cube, Art.Rgb(120, 90, 60), at, Quaternion.identity, new Vector3(4f, 2.4f, 3f));
                _static.Add(Art.Roof, i % 2 == 0 ? Art.Rgb(170, 60, 50) : Art.Rgb(60, 90, 140), at + Vector3.up * 1.2f, Quaternion.identity, new Vector3(4.6f, 1.2f, 3.4f));
            }
            for (int i = 0; i < 8; i++)
            {
                var rot = Quaternion.Euler(0, i * 45, 0);
                _static.Add(Art.Sphere, Art.Rgb(110, 106, 100), t.Market + rot * new Vector3(1.8f, 0.25f, 0f), rot, new Vector3(0.9f, 0.6f, 0.7f));
            }
            for (int i = 0; i < 3; i++)
            {
                _static.Add(Art.Cylinder, Art.Rgb(70, 50, 36), t.Market + Vector3.up * 0.35f, Quaternion.Euler(80, i * 60, 0), new Vector3(0.35f, 1.2f, 0.35f));
            }
            _static.Add(Art.Sphere, Art.Lantern, t.Market + Vector3.up * 0.7f, Quaternion.identity, new Vector3(1.3f, 1.5f, 1.3f));
        }

        /// <summary>Where the stalls stand around the market, and which way they face.</summary>
        static readonly (Vector2 at, float rotY)[] StallSpots =
        {
            (new Vector2(-4, -10), 0), (new Vector2(4, 10), 180), (new Vector2(4, -10), 0),
            (new Vector2(-4, 10), 180), (new Vector2(-11, -10), 0), (new Vector2(-11, 10), 180),
            (new Vector2(11.5f, -11), 0), (new Vector2(11.5f, 11), 180),
            (new Vector2(-12.5f, -1.5f), 90), (new Vector2(-4, -15.5f), 0), (new Vector2(4, 15.5f), 180),
            (new Vector2(-11, 15.5f), 180),
        };

        void AddLamp(Vector3 at, float strength, float range)
        {
            // Each lamp is a real point light parented to the region root, so Rebuild's destroy
            // removes it and the cleared _lamps list forgets it.
            var go = new GameObject("Lamp");
            var light = go.AddComponent<Light>();
            go.transform.SetParent(_root, false);
            go.transform.position = at;
            light.type = LightType.Point;
            light.color = new Color(1f, 0.62f, 0.32f);
            light.range = range;
            light.shadows = LightShadows.None;
            light.enabled = false;     // off until night
            // The noise seed grows by 1.37 per lamp, so neighbouring lamps read different
            // stretches of the noise and flicker out of step.
            _lamps.Add((light, strength, _lamps.Count * 1.37f));
        }

        /// <summary>Turns the lamps off by day and lets them flicker at night.</summary>
        void UpdateLamps()
        {
            // Atmosphere.Lamps acts as a brightness factor: lights switch on above 0.02 and their
            // intensity scales with it.
            float on = Atmosphere.Lamps;
            float now = Time.time;
            foreach (var (light, strength, seed) in _lamps)
            {
                light.enabled = on > 0.02f;
                // Perlin noise sampled at five times the clock gives a factor of about 0.85 to
                // 1.15, so a lamp of strength 30 at full lamp level wavers around 25.5 to 34.5.
                light.intensity = strength * on * (0.85f + 0.30f * Mathf.PerlinNoise(now * 5f, seed));
            }
        }

        // ------------------------------------------------------------------
        // The natural world around the towns: pine forest in the hills, broadleaf woodland
        // on the plains, bushes and rocks scattered between. Placed by noise, kept off the
        // towns and the roads between them.
        // ------------------------------------------------------------------
        static readonly Model Nothing = Model.Compose();

        /// <summary>
        /// Scatters trees, rocks and bushes over the land into _nature from a generator seeded with
        /// 7, so the same land and towns give the same forest on every rebuild. Each sample is
        /// dropped on low or high ground and near towns or roads; steep spots may get a rock, open
        /// spots a bush, and the rest a tree. Kit plants are used when available, primitives
        /// otherwise, and every tree's position is stored for NearestTree.
        /// </summary>
        void PlantForests()
        {
            var rng = new System.Random(7);
            var trunk = Art.Rgb(88, 64, 44);

            var pines = new[] { Art.Rgb(38, 78, 50), Art.Rgb(46, 88, 54), Art.Rgb(32, 70, 48), Art.Rgb(52, 96, 60) };
            var leaves = new[] { Art.Rgb(70, 118, 52), Art.Rgb(88, 128, 56), Art.Rgb(60, 104, 48), Art.Rgb(110, 132, 58) };
            var stone = new[] { Art.Rgb(118, 114, 108), Art.Rgb(98, 96, 92), Art.Rgb(134, 128, 118) };
            var kit = ArtSet.Current;
            // Each plant prefab gets a stand-in drawn in its place at a distance.
            var pinePacks = PackPlants(kit?.Pines, b => PineStandIn(b, pines[0], trunk));
            var treePacks = PackPlants(kit?.Trees, b => CrownStandIn(b, leaves[1], trunk));
            // Bushes are paired with the empty Nothing model instead of a distant version built
            // from their bounds.
            var bushPacks = PackPlants(kit?.Bushes, b => Nothing);

            var rocks = new List<(Model near, Model far)>();
            if (kit != null && kit.Rocks != null)
                foreach (var r in kit.Rocks)
                {
                    // Rocks use level 1 up close and their last level far away; a rock with no
                    // parts at level 1 is left out.
                    var m = Model.Of(r, lod: 1);
                    if (m != null && m.Parts.Count > 0)
                        rocks.Add((m, Model.Of(r, lod: Model.Levels(r) - 1)));
                }

            int trees = 0, rockCount = 0, bushCount = 0;
            // Stops once TreeCount trees stand or after 72,000 samples; rocks and bushes come from
            // the same samples but do not count toward the tree limit.
            for (int i = 0; i < TreeCount * 8 && trees < TreeCount; i++)
            {
                float x = Mathf.Lerp(Land.Min.x, Land.Max.x, (float)rng.NextDouble());
                float z = Mathf.Lerp(Land.Min.z, Land.Max.z, (float)rng.NextDouble());
                float h = Land.Height(x, z);
                // Slope is the sum of the height changes over 6 m along X and 6 m along Z; above 5
                // the spot counts as rocky.
                float slope = Mathf.Abs(Land.Height(x + 6f, z) - h) + Mathf.Abs(Land.Height(x, z + 6f) - h);
                // Nothing grows below 1.2 m or above 140 m, and town grounds and roads are kept
                // clear.
                if (h < 1.2f || h > 140f || NearTownOrRoad(x, z)) continue;

                var rot = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0);

                // Steep ground never grows trees: a sample there gets a rock 30% of the time, up
                // to 1200 rocks, and is otherwise left bare.
                if (slope > 5f)
                {
                    // Rocky ground: a broken stone here and there.
                    if (rockCount < 1200 && rng.NextDouble() < 0.3)
                    {
                        float size = 2f + (float)rng.NextDouble() * 5f;
                        if (rocks.Count > 0)
                        {
                            var (rock, far) = rocks[rockCount % rocks.Count];
                            // The rock is fitted to twice its random size, scaled up if needed,
                            // and sunk by 15% of its own height; the translation multiplies on the
                            // right, so it acts in model units before scaling.
                            var m = Fit(rock, new Vector3(x, h, z), rot, size * 2f, grow: true)
                                * Matrix4x4.Translate(Vector3.down * rock.Bounds.size.y * 0.15f);
                            _nature.Add(rock, far, m);
                        }
                        else _nature.Add(Art.Sphere, Art.Mat(stone[rockCount % stone.Length]),
                            new Vector3(x, h + size * 0.2f, z), rot, new Vector3(size * 1.3f, size * 0.8f, size));
                        rockCount++;
                    }
                    continue;
                }

                var ground = new Vector3(x, h, z);
                // A coarse noise field plus up to 0.15 of random jitter decides between open
                // ground and woodland; below 0.52 the spot is open, and 12% of open spots get a
                // bush, up to 3000.
                if (Mathf.PerlinNoise(x * 0.005f, z * 0.005f) + (float)rng.NextDouble() * 0.15f < 0.52f)
                {
                    // Open ground, sometimes under bush.
                    if (bushPacks.Count > 0 && bushCount < 3000 && rng.NextDouble() < 0.12)
                    {
                        var (srcBush, far) = bushPacks[bushCount % bushPacks.Count];
                        // Bush scale aims at 1.6 m tall, clamped between 0.8 and 2.5, then varied
                        // by a factor of 0.8 to 1.3; a bush model 0.8 m tall gets 2 before that
                        // variation.
                        float bs = Mathf.Clamp(1.6f / Mathf.Max(0.2f, srcBush.Bounds.size.y), 0.8f, 2.5f)
                                   * (0.8f + 0.5f * (float)rng.NextDouble());
                        _nature.Add(srcBush, far, Matrix4x4.TRS(ground, rot, Vector3.one * bs));
                        bushCount++;
                    }
                    continue;
                }

                // Size factor from 0.7 to 1.6; it sets the primitive trees' dimensions and the
                // target height for kit trees.
                float s = 0.7f + (float)rng.NextDouble() * 0.9f;
                // Recorded before the model is chosen, so NearestTree sees kit and primitive trees
                // alike; rocks and bushes are never recorded.
                RememberTree(ground);
                // Everything above 25 m is conifer; lower down, a second noise field above 0.55
                // makes pine stands among the broadleaf.
                bool conifer = h > 25f || Mathf.PerlinNoise(x * 0.01f + 50f, z * 0.01f) > 0.55f;
                var packs = conifer ? pinePacks : treePacks;
                if (packs.Count > 0)
                {
                    // Models cycle by tree count rather than at random, so each loaded prefab is
                    // used in turn.
                    var (srcTree, far) = packs[trees % packs.Count];
                    // Scaled to the same heights the primitive trees have.
                    float target = Mathf.Lerp(conifer ? 11f : 9f, conifer ? 20f : 16f,
                                              (s - 0.7f) / 0.9f);
                    // Target height runs 11 to 20 m for conifers and 9 to 16 m for broadleaf as s
                    // goes from 0.7 to 1.6: s 1.15 gives a 15.5 m pine, and a 10 m model then
                    // scales by 1.55. The scale always stays between 0.35 and 1.6.
                    float scale = Mathf.Clamp(target / Mathf.Max(1f, srcTree.Bounds.size.y), 0.35f, 1.6f);
                    // Lowered 0.3 m so the trunk's base sits slightly below the sampled height.
                    _nature.Add(srcTree, far, Matrix4x4.TRS(ground - Vector3.up * 0.3f,
                        rot, Vector3.one * scale));
                }
                else if (conifer)
                {
                    // Primitive pine: a trunk and two stacked cones, the upper one narrower, with
                    // colours taken in turn from the pine palette.
                    _nature.Add(Art.Cylinder, Art.Mat(trunk),
                        ground + Vector3.up * 1.5f * s, Quaternion.identity, new Vector3(0.5f, 1.5f, 0.5f) * s);
                    _nature.Add(Art.Cone, Art.Foliage(pines[trees % pines.Length], 0f),
                        ground + Vector3.up * 2.2f * s, Quaternion.identity, new Vector3(4.2f, 10f, 4.2f) * s);
                    _nature.Add(Art.Cone, Art.Foliage(pines[(trees + 1) % pines.Length], 0f),
                        ground + Vector3.up * 6.5f * s, Quaternion.identity, new Vector3(3.2f, 7f, 3.2f) * s);
                }
                else
                {
                    // Primitive broadleaf: a trunk under two overlapping spheres, the smaller one
                    // slightly darker and offset to one side.
                    _nature.Add(Art.Cylinder, Art.Mat(trunk),
                        ground + Vector3.up * 2f * s, Quaternion.identity, new Vector3(0.6f, 2f, 0.6f) * s);
                    var lc = leaves[trees % leaves.Length];
                    _nature.Add(Art.Sphere, Art.Foliage(lc, -0.5f),
                        ground + Vector3.up * 5.5f * s, Quaternion.identity, new Vector3(6f, 5f, 6f) * s);
                    _nature.Add(Art.Sphere, Art.Foliage(lc * 0.92f, -0.5f),
                        ground + new Vector3(1.6f, 4.6f, 1.1f) * s, Quaternion.identity, new Vector3(4f, 3.5f, 4f) * s);
                }
                trees++;
            }
        }

        /// <summary>Each plant prefab at its second level of detail, paired with a stand-in
        /// built from its bounds.</summary>
        static List<(Model near, Model far)> PackPlants(GameObject[] prefabs, System.Func<Bounds, Model> standIn)
        {
            // Loads each prefab with the swaying material at level min(2, levels - 1), so prefabs
            // with fewer levels use their last one, and pairs it with a distant model built from
            // that level's bounds. Prefabs with no parts at that level are dropped, and a null
            // array gives an empty list.
            var packs = new List<(Model, Model)>();
            if (prefabs == null) return packs;
            foreach (var prefab in prefabs)
            {
                var lod = Model.Of(prefab, Art.Swaying, "sway",
                                   Mathf.Min(2, Model.Levels(prefab) - 1));
                if (lod != null && lod.Parts.Count > 0)
                    packs.Add((lod, standIn(lod.Bounds)));
            }
            return packs;
        }

        /// <summary>A conifer as trunk, lower skirt and upper cone.</summary>
        static Model PineStandIn(Bounds b, Color needles, Color bark)
        {
            // Proportions follow the bounds so the distant pine roughly matches the near one's
            // size: the trunk is scaled to 8% of the width, and the cones to the full and
            // three-quarter width, starting at 15% and 45% of the height.
            float h = b.size.y, w = Mathf.Max(b.size.x, b.size.z);
            var at = new Vector3(b.center.x, b.min.y, b.center.z);
            return Model.Compose(
                (Art.Cylinder, Art.Mat(bark), Matrix4x4.TRS(at + Vector3.up * h * 0.12f,
                    Quaternion.identity, new Vector3(w * 0.08f, h * 0.12f, w * 0.08f))),
                (Art.Cone, Art.Foliage(needles, 0f), Matrix4x4.TRS(at + Vector3.up * h * 0.15f,
                    Quaternion.identity, new Vector3(w, h * 0.6f, w))),
                (Art.Cone, Art.Foliage(needles * 0.9f, 0f), Matrix4x4.TRS(at + Vector3.up * h * 0.45f,
                    Quaternion.identity, new Vector3(w * 0.75f, h * 0.55f, w * 0.75f))));
        }

        /// <summary>A broadleaf as its trunk and rounded crown.</summary>
        static Model CrownStandIn(Bounds b, Color leaves, Color bark)
        {
            // Same idea for broadleaf: a slim trunk and two spheres centred at 62% and 48% of the
            // height, the second smaller, darker and offset.
            float h = b.size.y, w = Mathf.Max(b.size.x, b.size.z);
            var at = new Vector3(b.center.x, b.min.y, b.center.z);
            return Model.Compose(
                (Art.Cylinder, Art.Mat(bark), Matrix4x4.TRS(at + Vector3.up * h * 0.2f,
                    Quaternion.identity, new Vector3(w * 0.08f, h * 0.2f, w * 0.08f))),
                (Art.Sphere, Art.Foliage(leaves, -0.5f), Matrix4x4.TRS(at + Vector3.up * h * 0.62f,
                    Quaternion.identity, new Vector3(w * 0.85f, h * 0.6f, w * 0.85f))),
                (Art.Sphere, Art.Foliage(leaves * 0.9f, -0.5f), Matrix4x4.TRS(at + new Vector3(w * 0.15f, h * 0.48f, w * 0.1f),
                    Quaternion.identity, new Vector3(w * 0.6f, h * 0.42f, w * 0.6f))));
        }

        /// <summary>Somewhere the grass is kept clear: inside a town, or on a road between two.</summary>
        bool InTownOrOnRoad(float x, float z)
        {
            // Grass is kept off within 160 m of any town centre and within 5 m of the straight
            // line between any two towns.
            foreach (var t in _towns.Values)
            {
                var d = new Vector2(x - t.Center.x, z - t.Center.z);
                if (d.sqrMagnitude < 160f * 160f) return true;
            }
            return OnRoad(x, z, 5f);
        }

        /// <summary>
        /// Tests the point against the segment between every pair of town centres by projecting
        /// onto the segment, clamping to its ends, and comparing the squared distance with width
        /// squared.
        /// </summary>
        bool OnRoad(float x, float z, float width)
        {
            var p = new Vector2(x, z);
            foreach (var a in _towns.Values)
                foreach (var b in _towns.Values)
                {
                    if (ReferenceEquals(a, b)) continue;
                    if (a.Center.x > b.Center.x) continue;              // each pair once
                    // Only pairs where a's x is lower than b's, or the x values match and a's z is
                    // not higher, go on to the test, so each pair of distinct centres is checked
                    // once.
                    if (a.Center.x == b.Center.x && a.Center.z > b.Center.z) continue;
                    var va = new Vector2(a.Center.x, a.Center.z);
                    var vb = new Vector2(b.Center.x, b.Center.z);
                    var seg = vb - va;
                    // t is the clamped projection, 0 at a and 1 at b; a point beyond either end is
                    // measured to that end.
                    float t = Mathf.Clamp01(Vector2.Dot(p - va, seg) / seg.sqrMagnitude);
                    if ((p - va - seg * t).sqrMagnitude < width * width) return true;
                }
            return false;
        }

        /// <summary>Somewhere the forest is kept clear: a town's grounds, or a road between
        /// two towns. Broader than the rule for grass.</summary>
        bool NearTownOrRoad(float x, float z)
        {
            // Broader than the grass rule: forest stays 290 m from every centre and 14 m from the
            // straight line between any two centres. Pairs are enumerated with i below j, so each
            // is tested once.
            var p = new Vector2(x, z);
            var centres = new List<Vector2>();
            foreach (var t in _towns.Values)
            {
                var v = new Vector2(t.Center.x, t.Center.z);
                // The centre test returns during the first pass, so the road test below runs only
                // for points clear of every town.
                if ((p - v).sqrMagnitude < 290f * 290f) return true;
                centres.Add(v);
            }
            for (int i = 0; i < centres.Count; i++)
                for (int j = i + 1; j < centres.Count; j++)
                {
                    var seg = centres[j] - centres[i];
                    float t = Mathf.Clamp01(Vector2.Dot(p - centres[i], seg) / seg.sqrMagnitude);
                    if ((p - centres[i] - seg * t).sqrMagnitude < 14f * 14f) return true;
                }
            return false;
        }

        /// <summary>A settlement's colour - yellow for yours, otherwise from the palette by
        /// index. Shared by the territories and the roads between them.</summary>
        public static Color ColorOf(Settlement s, int index)
        {
            // index is the settlement's position in the world's list, as PaintTerritories passes
            // it, so with five palette entries the town at index 5 shares index 0's colour.
            return s == Game.Player
                ? PlayerColor
                : TownColors[index % TownColors.Length];
        }
        static readonly Color PlayerColor = new Color(1f, 0.78f, 0.30f);
        static readonly Color[] TownColors =
        {
            new Color(0.34f, 0.56f, 0.96f),   // blue
            new Color(0.88f, 0.34f, 0.30f),   // red
            new Color(0.56f, 0.82f, 0.46f),   // green
            new Color(0.76f, 0.46f, 0.88f),   // violet
            new Color(0.30f, 0.80f, 0.80f),   // teal
        };

        /// <summary>Feeds the ground shader the towns, their colours and the roads between them.</summary>
        void PaintTerritories()
        {
            // Runs every frame. Only the first eight settlements are sent; each slot packs its
            // centre's x and z, 1 for the player's town or 0 otherwise, and its epoch.
            var settlements = Game.World.Settlements;
            int roads = 0;
            for (int i = 0; i < settlements.Count && i < 8; i++)
            {
                var pos = _towns[settlements[i]].Center;
                _townPos[i] = new Vector4(pos.x, pos.z,
                    settlements[i] == Game.Player ? 1f : 0f,
                    settlements[i].Epoch);
                _townColor[i] = ColorOf(settlements[i], i);
                // Roads are every later pair for each town until eight are stored: with five
                // towns, (0,1) to (0,4), (1,2) to (1,4) and (2,3) fill the eight slots, and the
                // last two pairs are left out.
                for (int j = i + 1; j < settlements.Count && roads < 8; j++)
                {
                    var other = _towns[settlements[j]].Center;
                    _roads[roads++] = new Vector4(pos.x, pos.z, other.x, other.z);
                }
            }
            if (_rig == null && _camera != null) _rig = _camera.GetComponent<CameraRig>();
            // In the lord view the territories fade nearly away.
            const float LordFade = 0.15f;
            // The target is 0.15 in the lord view, else 1, approached at 2 units per real second;
            // unscaled time keeps the fade moving while the game is paused or sped up.
            float targetAlpha = _rig != null && _rig.Mode == ViewMode.Lord ? LordFade : 1f;
            _territoryAlpha = Mathf.MoveTowards(_territoryAlpha, targetAlpha,
                                                Time.unscaledDeltaTime * 2f);
            Shader.SetGlobalVectorArray("_TownPos", _townPos);
            Shader.SetGlobalVectorArray("_TownColor", _townColor);
            // The counts tell the shader how many slots are current; array entries past them keep
            // whatever values they held before.
            Shader.SetGlobalFloat("_TownCount", Mathf.Min(settlements.Count, 8));
            Shader.SetGlobalVectorArray("_Roads", _roads);
            Shader.SetGlobalFloat("_RoadCount", roads);
            Shader.SetGlobalFloat("_TerritoryRadius", TerritoryRadius);
            Shader.SetGlobalFloat("_TerritoryAlpha", _territoryAlpha);
            _planGround?.Update(_layouts);
        }

        void Update()
        {
            // Each frame: find the camera, rebuild the region if an epoch changed, rebuild
            // buildings if dirty, refresh people, lamps and territories, then draw every batch.
            // The break after Rebuild is required, because Rebuild clears _centreEpoch while the
            // loop is enumerating it, and continuing would throw.
            if (_camera == null) _camera = Camera.main;
            // A town that reached a new epoch gets its centre rebuilt.
            foreach (var kv in _centreEpoch)
                if (kv.Key.Epoch != kv.Value) { Rebuild(); break; }

            // New work to draw.
            int versions = 0;
            // Plan versions are summed across towns, so a version increase in any single town
            // changes the total.
            foreach (var lay in _layouts) versions += lay.Plan.Version;
            if (versions != _planVersions) { _planVersions = versions; _dirty = true; }
            if (_dirty) { _dirty = false; RebuildBuildings(); }
            // People are updated after buildings, so a walk cache cleared by RebuildBuildings is
            // refilled against the current plans.
            UpdatePeople();

            UpdateLamps();
            PaintTerritories();

            // All batches are drawn against the camera found this frame; grass and the overlay are
            // null-checked.
            _static.Draw(_camera);
            _nature.Draw(_camera);
            _buildings.Draw(_camera);
            _people.Draw(_camera);
            _peopleFar.Draw(_camera);
            _glow.Draw(_camera);
            _smoke.Draw(_camera);
            _birds.Draw(Time.time);
            _grass?.Draw(_camera);
            Overlay?.Draw();
        }

        /// <summary>
        /// Clears and refills the building, window-glow and smoke batches from every settlement:
        /// market fire and stalls, then houses, workplaces and sites at their plots, plot markers
        /// and fences, and finally camp shelters. Cached walks are dropped as well.
        /// </summary>
        void RebuildBuildings()
        {
            _walks.Clear();       // the plans changed under them
            _buildings.Clear();
            _glow.Clear();
            _smoke.Clear();

            foreach (var s in Game.World.Settlements)
            {
                var t = _towns[s];

                // Smoke from the market fire.
                Smoke(t.Market + Vector3.up * 1.2f, 2.6f, 0.25f, 12);

                // Stalls, props and the centrepiece are redrawn here rather than at Rebuild, so
                // their number follows the current population.
                DrawMarket(t, s);

                // Plots whose occupant is gone are forgotten.
                var standing = new HashSet<object>();
                // Houses, workplaces and sites all go into one set of plain objects, since a plot
                // may be held by any of the three.
                foreach (var h in s.Houses) standing.Add(h);
                foreach (var w in s.Workplaces) standing.Add(w);
                foreach (var c in s.Sites) standing.Add(c);

                t.Forget(standing);

                foreach (var h in s.Houses)
                {
                    // A house being rebuilt is drawn by its site.
                    if (h.BeingRebuilt) continue;
                    // Houses under rebuild were skipped just above; their site draws on this same
                    // plot.
                    var at = t.PlotOf(h, h.Def);
                    // A seed stored when a site stood at this exact position wins over the house
                    // id, so a house finished over a site keeps the model its scaffold showed; the
                    // key is the plot's exact Vector3.
                    int seed = _plotSeed.TryGetValue(at, out var was) ? was : h.Id;
                    DrawHouse(at, t.TurnOf(h, seed), h.Def, seed, s.Epoch);
                }

                foreach (var w in s.Workplaces)
                    DrawWorkplace(t.PlotOf(w, w.Def), t.TurnOf(w, w.Id * 31), w, s.Epoch);

                foreach (var site in s.Sites)
                {
                    // A site that replaces a building is drawn on that building's plot and with
                    // its def, so the scaffold rises where the old building stood.
                    var replacing = site.Replaces ?? (object)site;
                    var at = t.PlotOf(replacing, site.Replaces != null
                        ? site.Replaces.Def : site.Def);
                    // The seed is the replaced building's id when there is one, else the site's
                    // own; it is stored by position for the finished house to reuse.
                    int seed = site.Replaces?.Id ?? site.Id;
                    _plotSeed[at] = seed;
                    DrawSite(at, t.TurnOf(replacing, seed), site, seed, s.Epoch);
                }

                DrawPlots(t, s);

                // The camp: a shelter for each resident without a home, in rows.
                int camping = s.CampResidents;
                var kit = ArtSet.Current;
                // Shelters stand in rows of six, 7 m apart: x runs from -17 to 18 m, and each new
                // row steps 7 m along -Z, so shelter 8 sits in column 2 of row 1 at (-3, -7).
                for (int i = 0; i < camping; i++)
                {
                    var at = Land.OnGround(t.Camp + new Vector3(i % 6 * 7f - 17f, 0f, -(i / 6) * 7f));
                    // A kit model when there is one, else a round tent.
                    var hut = kit != null
                        ? Model.Of(ArtSet.Pick(kit.Stalls, i)) : null;
                    // With a kit, shelters reuse the stall models by index, fitted to 5.5 m;
                    // without a kit they are plain cones. Each turns 37° further than the one
                    // before.
                    if (hut != null) _buildings.Add(hut, Fit(hut, at, Quaternion.Euler(0, i * 37f, 0), 5.5f));
                    else _buildings.Add(Art.Cone, Art.Rgb(200, 186, 150), at,
                                        Quaternion.Euler(0, i * 37f, 0), new Vector3(4, 3, 4));
                }

            }
        }

        /// <summary>Plan markers on a town's ground: stakes at the corners of each free plot,
        /// and fences round the houses of fenced blocks in the early epochs.</summary>
        void DrawPlots(TownLayout t, Settlement s)
        {
            // Only the kit's first fence prefab is used.
            var kit = ArtSet.Current;
            var fence = kit != null && kit.Fences != null && kit.Fences.Length > 0
                ? Model.Of(kit.Fences[0]) : null;
            var drawn = new HashSet<Vector2Int>();     // a shared fence is drawn once
            var stake = Art.Rgb(214, 190, 142);
            foreach (var b in s.Plan.Blocks)
                foreach (var plot in b.Plots)
                {
                    var at = t.At(plot.At);
                    var along = new Vector3(b.Along.X, 0, b.Along.Z);
                    var facing = new Vector3(plot.Facing.X, 0, plot.Facing.Z);
                    // Half the plot's side less 0.5 m, so markers sit just inside the plot's edge.
                    float half = plot.Size / 2f - 0.5f;
                    // Each free plot gets four stakes with a small red flag, one at each corner; c
                    // % 2 chooses the end along the block and c < 2 the front or the back.
                    if (plot.IsFree)
                        for (int c = 0; c < 4; c++)
                        {
                            var corner = at + along * (c % 2 == 0 ? -half : half)
                                            + facing * (c < 2 ? -half : half);
                            var pos = Land.OnGround(corner);
                            _buildings.Add(Art.Cylinder, stake, pos + Vector3.up * 0.45f,
                                Quaternion.identity, new Vector3(0.14f, 0.45f, 0.14f));
                            _buildings.Add(Art.Cube, Art.Rgb(200, 70, 50), pos + Vector3.up * 0.95f,
                                Quaternion.identity, new Vector3(0.05f, 0.18f, 0.32f));
                        }
                    else if (fence != null && fence.Parts.Count > 0 && s.Epoch <= 2
                             && plot.Occupant is House && b.Kind == BlockKind.Homes)
                    {
                        var gateEnd = at - facing * half - along * half;      // street side
                        var gateFar = at - facing * half + along * half;
                        FenceLine(fence, gateEnd, gateFar, drawn);
                        // Both side fences run back 1.6 half-widths from the front, which is 80%
                        // of the plot's depth, leaving the rear open; where two plots produce the
                        // same line, FenceLine's midpoint check draws it once.
                        FenceLine(fence, gateEnd, gateEnd + facing * half * 1.6f, drawn);
                        FenceLine(fence, gateFar, gateFar + facing * half * 1.6f, drawn);
                    }
                }
        }

        /// <summary>A fence from one point to another out of whole sections, each stretched
        /// or squeezed to fit; a line already drawn is skipped.</summary>
        void FenceLine(Model fence, Vector3 a, Vector3 b, HashSet<Vector2Int> drawn)
        {
            var mid = (a + b) / 2f;
            // The line's midpoint, rounded to half a metre, is its key; a later line with the same
            // midpoint is skipped.
            if (!drawn.Add(new Vector2Int(Mathf.RoundToInt(mid.x * 2), Mathf.RoundToInt(mid.z * 2))))
                return;
            var fb = fence.Bounds;
            bool alongX = fb.size.x >= fb.size.z;     // sections are long on one axis
            float nativeLength = Mathf.Max(0.5f, alongX ? fb.size.x : fb.size.z);
            var ab = (b - a).Flat();
            float length = ab.magnitude;
            // Whole sections, at least one, each scaled uniformly so together they fill the line
            // exactly: a 10 m line of 3 m sections takes 3 sections at 1.11, which also makes them
            // 11% taller.
            int count = Mathf.Max(1, Mathf.RoundToInt(length / nativeLength));
            float fit = length / count / nativeLength;
            // Turned to face along the line, with a further -90° when the section is long on X, so
            // its length follows the line.
            var rot = Quaternion.LookRotation(ab / length)
                    * (alongX ? Quaternion.Euler(0, -90, 0) : Quaternion.identity);
            for (int i = 0; i < count; i++)
            {
                // Sections are centred at (i + 0.5) / count along the line and each is dropped
                // onto the ground separately.
                var at = Land.OnGround(a + ab * ((i + 0.5f) / count));
                var centre = new Vector3(fb.center.x, fb.min.y, fb.center.z) * fit;
                _buildings.Add(fence, Matrix4x4.TRS(at - rot * centre, rot, Vector3.one * fit));
            }
        }

        /// <summary>
        /// Wall colours for primitive houses; any def not listed gets dark timber.
        /// </summary>
        static Color HouseWalls(HouseDef def)
        {
            if (def == Catalog.StoneHouse) return Art.Rgb(150, 148, 140);
            if (def == Catalog.BrickHouse) return Art.Rgb(150, 74, 52);
            if (def == Catalog.PlankHouse) return Art.Rgb(176, 136, 90);
            if (def == Catalog.ClayHouse) return Art.Rgb(196, 170, 120);
            if (def == Catalog.Manor) return Art.Rgb(224, 212, 186);
            return Art.Rgb(124, 88, 56);
        }

        static Color HouseRoof(HouseDef def)
        {
            // Stone, brick and manor roofs are red; all others are a pale yellow-brown.
            return def == Catalog.StoneHouse || def == Catalog.BrickHouse || def == Catalog.Manor
                ? Art.Rgb(160, 62, 44) : Art.Rgb(186, 160, 92);
        }

        /// <summary>The house prefabs for a tier in an epoch, the epoch's own before the kit's.</summary>
        static GameObject[] HouseModels(ArtSet kit, HouseDef def, int epoch)
        {
            // kit must not be null, though the epoch's style may be. Manors, stone and brick
            // houses, plank and clay houses, and every other def each map to their own prefab set.
            var style = kit.StyleFor(epoch);
            if (def == Catalog.Manor)
                return ArtSet.Or(style?.Manors, kit.Manors);
            if (def == Catalog.StoneHouse || def == Catalog.BrickHouse)
                return ArtSet.Or(style?.StoneHouses, kit.StoneHouses);
            if (def == Catalog.PlankHouse || def == Catalog.ClayHouse)
                return ArtSet.Or(style?.Cottages, kit.Cottages);
            return ArtSet.Or(style?.Cabins, kit.Cabins);
        }

        /// <summary>How wide a house's model is asked to stand.</summary>
        static float Footprint(HouseDef def)
        {
            // Manor 16 m, stone and brick 10.5 m, all others 9.5 m; DrawSite uses the same widths,
            // so a finished house matches the one that rose in its scaffold.
            if (def == Catalog.Manor) return 16f;
            if (def == Catalog.StoneHouse || def == Catalog.BrickHouse) return 10.5f;
            return 9.5f;
        }

        /// <summary>A prefab's farthest level of detail, with or without lit windows.</summary>
        static Model Far(GameObject prefab, bool lit = true)
        {
            // The farthest level is index Levels - 1; lit chooses the lit-window material, which
            // stalls, props, piles and site models leave off.
            return lit
                ? Model.Of(prefab, Art.LitWindows, "lit", Model.Levels(prefab) - 1)
                : Model.Of(prefab, lod: Model.Levels(prefab) - 1);
        }

        /// <summary>Glowing window panes on both long walls of a model.</summary>
        void WindowsOn(Model model, Matrix4x4 m, int perSide)
        {
            // Adds panes to _glow on the two long sides of the model's wall bounds, placed through
            // the model's matrix. Window height is 1.7 m in world terms, divided by the uniform
            // scale to give model units. Panes spread over 70% of the wall: two per side on a 10 m
            // wall sit at ±1.75 m from the middle, 0.06 outside the surface.
            var wall = model.Walls;
            float scale = m.lossyScale.x;
            var rot = m.rotation;
            bool longAlongZ = wall.size.z >= wall.size.x;
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < perSide; i++)
                {
                    // Spread along the wall's length, at window height.
                    float along = ((i + 0.5f) / perSide - 0.5f)
                                  * (longAlongZ ? wall.size.z : wall.size.x) * 0.7f;
                    var at = longAlongZ
                        ? new Vector3(wall.center.x + side * (wall.extents.x + 0.06f),
                                      wall.min.y + 1.7f / scale, wall.center.z + along)
                        : new Vector3(wall.center.x + along,
                                      wall.min.y + 1.7f / scale, wall.center.z + side * (wall.extents.z + 0.06f));
                    // Panes are thin along local X; when the wall runs along X they are turned 90°
                    // so they lie flat against it.
                    var rotation = longAlongZ ? rot : rot * Quaternion.Euler(0f, 90f, 0f);
                    _glow.Add(Art.Cube, Art.Window, m.MultiplyPoint3x4(at), rotation,
                              new Vector3(0.08f, 0.8f, 0.75f));        // thin, in the wall's plane
                }
        }

        /// <summary>Smoke over a building: from its model's chimneys where it has them,
        /// else from a point on its roof.</summary>
        void SmokeFrom(Model model, Matrix4x4 m, float size, float darkness, int puffs)
        {
            // Each chimney marker is taken from model to world space and lifted 0.4 m; a model
            // without markers gets one column from the roof top, 30% of the way from the centre
            // toward a corner.
            if (model.Chimneys.Count > 0)
            {
                foreach (var at in model.Chimneys)
                    Smoke(m.MultiplyPoint3x4(at) + Vector3.up * 0.4f, size, darkness, puffs);
            }
            else
            {
                var b = model.Bounds;
                Smoke(m.MultiplyPoint3x4(new Vector3(b.center.x + b.extents.x * 0.3f,
                                                      b.max.y,
                                                      b.center.z + b.extents.z * 0.3f)),
                      size, darkness, puffs);
            }
        }

        /// <summary>
        /// Kit path: a house model picked by id for its tier and epoch, fitted to the tier's width,
        /// with lit panes and sometimes smoke. With no kit or no prefab it builds a primitive
        /// instead: walls, roof, door, windows and a chimney.
        /// </summary>
        void DrawHouse(Vector3 at, Quaternion rot, HouseDef def, int id, int epoch)
        {
            var kit = ArtSet.Current;
            var prefabSet = kit != null ? HouseModels(kit, def, epoch) : null;
            var prefab = kit != null ? ArtSet.Pick(prefabSet, id) : null;
            if (prefab != null)
            {
                var model = Model.Of(prefab, Art.LitWindows, "lit");
                var m = Fit(model, at, rot, Footprint(def));
                _buildings.Add(model, Far(prefab), m);
                // Because 7 and 10 share no factor, id * 7 % 10 runs through every remainder once
                // per ten consecutive non-negative ids, so four ids in ten smoke: id 3 gives 1 and
                // smokes, id 5 gives 5 and does not.
                WindowsOn(model, m, perSide: def == Catalog.Manor ? 3 : 2);
                // Four houses in ten smoke.
                if (id * 7 % 10 < 4) SmokeFrom(model, m, 1.5f, 0.05f, 12);
                return;
            }

            // Primitive pieces are placed from the ground point directly, without Fit.
            at = Land.OnGround(at);
            bool manor = def == Catalog.Manor;
            // Manors measure 11 by 5 by 13 m, every other house 6 by 3.2 by 7.
            var size = manor ? new Vector3(11f, 5f, 13f) : new Vector3(6f, 3.2f, 7f);
            _buildings.Add(Art.Cube, HouseWalls(def), at + Vector3.up * size.y / 2f, rot, size);
            _buildings.Add(Art.Roof, HouseRoof(def), at + Vector3.up * size.y, rot,
                           new Vector3(size.x + 0.8f, size.y * 0.75f, size.z + 0.6f));
            Door(at, rot, size);

            // Manors get a round chimney, two rows of three panes per side and their own smoke
            // column, then return before the shed chimney below.
            if (manor)
            {
                _buildings.Add(Art.Cylinder, Art.Rgb(120, 116, 110), at + rot * new Vector3(4f, 6f, 4f), rot,
                               new Vector3(1.2f, 3f, 1.2f));            // chimney
                Windows(at, rot, size, perSide: 3, 2.2f, new Vector2(1.0f, 1.3f));     // lower
                Windows(at, rot, size, perSide: 3, 3.9f, new Vector2(0.8f, 0.8f));     // upper storey
                Smoke(at + rot * new Vector3(4f, 9.2f, 4f), 2.6f, 0.1f, 9);
                return;
            }

            Windows(at, rot, size, perSide: 2, 1.7f, new Vector2(0.9f, 0.8f));
            // A chimney on every shed; seven in ten smoke.
            var chimneyAt = at + rot * new Vector3(size.x * 0.22f, size.y + 1.5f, size.z * 0.25f);
            _buildings.Add(Art.Cube, Art.Rgb(112, 104, 96), chimneyAt, rot, new Vector3(0.7f, 2.2f, 0.7f));
            // The same remainder rule as above with seven of the ten remainders, so seven ids in
            // ten smoke.
            if (id * 7 % 10 < 7) Smoke(chimneyAt + Vector3.up * 1.2f, 2.4f, 0.05f, 9);
        }

        /// <summary>
        /// Panes go only on the two walls facing ±X, spread along Z; pane.x is the width, pane.y
        /// the height, and each sits 3 cm outside the wall.
        /// </summary>
        void Windows(Vector3 at, Quaternion rot, Vector3 size, int perSide, float y, Vector2 pane)
        {
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < perSide; i++)
                {
                    float along = ((i + 0.5f) / perSide - 0.5f) * size.z;
                    _glow.Add(Art.Cube, Art.Window, at + rot * new Vector3(side * (size.x / 2f + 0.03f), y, along),
                              rot, new Vector3(0.1f, pane.y, pane.x));
                }
        }

        void Door(Vector3 at, Quaternion rot, Vector3 size)
        {
            // Always on the +Z face, 3 cm proud of the wall.
            _buildings.Add(Art.Cube, Art.Rgb(72, 50, 34), at + rot * new Vector3(0f, 1f, size.z / 2f + 0.03f), rot,
                           new Vector3(1.1f, 2f, 0.1f));
        }

        /// <summary>A column of smoke: a few puffs, staggered.</summary>
        void Smoke(Vector3 top, float size, float darkness, int puffs)
        {
            // Every puff shares one position and rotation; they differ only in scale, whose x is
            // size, y carries 1 + darkness, and z grows from 1 toward 2 with the puff's index.
            for (int i = 0; i < puffs; i++)
                _smoke.Add(Art.Quad, Art.Smoke, top, Quaternion.identity,
                           new Vector3(size, 1f + darkness, 1f + i / (float)puffs));
        }

        /// <summary>
        /// Builds primitive scenes chosen by what the workplace produces: the ten raw outputs below
        /// get fields, orchards, pastures, woodyards, pits or huts, and anything else goes to
        /// Workshop. The huts and barns inside still use kit models when they exist.
        /// </summary>
        void DrawWorkplace(Vector3 at, Quaternion rot, Workplace w, int epoch)
        {
            at = Land.OnGround(at);
            var def = w.Def;
            // Idle workplaces take 55% of every colour passed through Dimmed.
            float dim = w.Idle ? 0.55f : 1f;
            // An idle workplace is drawn darker.
            Color Dimmed(int r, int g, int b) { return Art.Rgb(r, g, b) * dim; }

            switch (def.Output)
            {
                case Resource.Grain:
                    Field(at, rot, Dimmed(196, 170, 80), Dimmed(150, 130, 60));
                    // The barn stands 12 m back and 12 m to one side of the field's centre, in the
                    // plot's frame.
                    Hut(at + rot * new Vector3(-12, 0, -12), rot, Dimmed(124, 88, 56), barn: true);
                    break;
                case Resource.Fruit:
                {
                    // A stand of trees on its own patch of ground.
                    _buildings.Add(Art.Cube, Dimmed(110, 120, 60), at + Vector3.up * 0.1f, rot, new Vector3(28, 0.2f, 28));
                    var foliage = Dimmed(90, 70, 110);
                    // Sixteen fruit trees in a 4 by 4 grid, 6.5 m apart, from -10 to 9.5 m.
                    for (int i = 0; i < 16; i++)
                    {
                        var tree = at + rot * new Vector3(i % 4 * 6.5f - 10, 0, i / 4 * 6.5f - 10);
                        _buildings.Add(Art.Cylinder, Dimmed(92, 66, 44), tree + Vector3.up * 1f, Quaternion.identity,
                                       new Vector3(0.4f, 1f, 0.4f));
                        _buildings.Add(Art.Sphere, Art.Foliage(foliage, -0.5f), tree + Vector3.up * 2.6f, Quaternion.identity, Vector3.one * 2.8f);
                    }
                    break;
                }
                case Resource.Wool:
                    // A pasture with a barn and its sheep.
                    _buildings.Add(Art.Cube, Dimmed(120, 150, 80), at + Vector3.up * 0.1f, rot, new Vector3(28, 0.2f, 28));
                    Hut(at + rot * new Vector3(-11, 0, -11), rot, Dimmed(124, 88, 56), barn: true);
                    // Ten sheep at positions from i * 7 % 20 and i * 13 % 20, each shifted by -8
                    // m, so they fall within -8 to 11 m; sheep keep their colour when the pasture
                    // is idle.
                    for (int i = 0; i < 10; i++)
                        _buildings.Add(Art.Sphere, Art.Rgb(235, 232, 220), at + rot * new Vector3(i * 7 % 20 - 8f, 0.9f, i * 13 % 20 - 8f),
                                       Quaternion.identity, new Vector3(1.6f, 1.2f, 2.2f));
                    break;
                case Resource.Wood:
                    Hut(at, rot, Dimmed(110, 78, 50));
                    // Five logs laid on their sides by a 90° turn about Z, alternating between two
                    // heights.
                    for (int i = 0; i < 5; i++)
                        _buildings.Add(Art.Cylinder, Dimmed(140, 100, 64), at + rot * new Vector3(6, 0.5f + (i % 2) * 0.9f, -2 + i * 0.9f),
                                       rot * Quaternion.Euler(0, 0, 90), new Vector3(0.9f, 3f, 0.9f));
                    break;
                case Resource.Stone: case Resource.Clay: case Resource.Sand: case Resource.IronOre:
                {
                    // A pit in the colour of what it gives.
                    var pit = def.Output == Resource.Clay ? Dimmed(160, 110, 70)
                            : def.Output == Resource.Sand ? Dimmed(214, 196, 140)
                            : def.Output == Resource.IronOre ? Dimmed(110, 80, 70)
                            : Dimmed(130, 128, 122);
                    // A flat disc 24 m wide, six heaps in a darker shade, and a small hut 12 m off
                    // to one side.
                    _buildings.Add(Art.Cylinder, pit, at + Vector3.up * 0.1f, Quaternion.identity, new Vector3(24, 0.15f, 24));
                    for (int i = 0; i < 6; i++) _buildings.Add(Art.Sphere, pit * 0.85f, at + rot * new Vector3(i * 5 % 14 - 6, 0.8f, i * 9 % 14 - 6),
                                       Quaternion.identity, new Vector3(3f, 1.8f, 2.5f));
                    Hut(at + rot * new Vector3(-12f, 0f, 0f), rot, Dimmed(110, 90, 70), barn: false);
                    break;
                }
                case Resource.Fish:
                case Resource.Meat:
                    Hut(at, rot, def.Output == Resource.Fish ? Dimmed(110, 120, 130) : Dimmed(90, 70, 50), barn: false);
                    break;
                default:
                {
                    // The wall colour comes from Shade and is dimmed when idle; dim is passed on
                    // as well, so Workshop can tell idle from working.
                    var (r, g, b) = Shade(def.Output);
                    Workshop(at, rot, def, Dimmed(r, g, b), dim, epoch);
                    break;
                }
            }
        }

        /// <summary>A workshop's wall colour, by what it makes.</summary>
        static (int r, int g, int b) Shade(Resource r)
        {
            switch (r)
            {
                case Resource.Flour: case Resource.Bread: return (200, 180, 140);
                case Resource.Planks: case Resource.Furniture: return (130, 80, 70);
                case Resource.Iron: case Resource.Tools: case Resource.Weapons: case Resource.Armor: return (90, 88, 86);
                case Resource.Bricks: case Resource.Tiles: case Resource.Pottery: return (160, 90, 60);
                case Resource.Glass: return (150, 170, 175);
            }
            return (150, 120, 84);
        }

        /// <summary>A worked field: furrowed ground with rows of crops.</summary>
        void Field(Vector3 at, Quaternion rot, Color crop, Color furrow)
        {
            // A 30 m square of furrow with seven crop rows, 4 m apart from -12 to 12, each 28 m
            // long.
            _buildings.Add(Art.Cube, furrow, at + Vector3.up * 0.1f, rot, new Vector3(30, 0.2f, 30));
            for (int i = 0; i < 7; i++)
                _buildings.Add(Art.Cube, crop, at + rot * new Vector3(-12 + i * 4, 0.45f, 0), rot, new Vector3(2.4f, 0.7f, 28));
        }

        void Hut(Vector3 at, Quaternion rot, Color walls, bool barn = false)
        {
            var kit = ArtSet.Current;
            // The prefab is picked from the position, x times 7 plus z times 13 truncated to int,
            // so the same spot draws the same hut or barn on every rebuild.
            var prefab = kit != null
                ? ArtSet.Pick(barn ? kit.Barns : kit.Huts, (int)(at.x * 7 + at.z * 13)) : null;
            if (prefab != null)
            {
                var model = Model.Of(prefab, Art.LitWindows, "lit");
                // Barns are fitted to 5.5 m and may grow; huts are capped at 6 m and only shrink.
                _buildings.Add(model, Far(prefab), Fit(model, at, rot, barn ? 5.5f : 6f, grow: barn));
                return;
            }
            at = Land.OnGround(at);
            var size = new Vector3(5f, 3f, 5f);
            _buildings.Add(Art.Cube, walls, at + Vector3.up * 1.5f, rot, size);
            _buildings.Add(Art.Roof, Art.Rgb(186, 160, 92), at + Vector3.up * 3f, rot, new Vector3(5.8f, 2.2f, 5.6f));
            Door(at, rot, size);
            Windows(at, rot, size, perSide: 1, 1.6f, new Vector2(0.8f, 0.7f));
        }

        /// <summary>
        /// Draws a workshop either from a kit model chosen by a stable hash of the def's id, or as
        /// a primitive block with roof, chimney, door and windows, plus a tower and sails for the
        /// mill. Smoke appears only while working, and only for furnace or hearth defs.
        /// </summary>
        void Workshop(Vector3 at, Quaternion rot, WorkplaceDef def, Color walls, float dim, int epoch)
        {
            // An idle workshop stands cold: no smoke.
            bool idle = dim < 1f;
            var kit = ArtSet.Current;
            // The same workshop always picks the same model.
            var prefab = kit != null
                ? ArtSet.Pick(ArtSet.Or(kit.StyleFor(epoch)?.Workshops, kit.Workshops),
                              Stable(def.Id)) : null;
            // Stable is used rather than string.GetHashCode, whose value can differ between runs,
            // so each def keeps its model across sessions.
            if (prefab != null)
            {
                var model = Model.Of(prefab, Art.LitWindows, "lit");
                // A model whose wider side is under 7 m counts as small and is scaled up to 8 m;
                // larger ones are capped at 14 m.
                bool smithy = Mathf.Max(model.Bounds.size.x, model.Bounds.size.z) < 7f;
                var m = Fit(model, at, rot, smithy ? 8f : 14f, grow: smithy);
                _buildings.Add(model, Far(prefab), m);
                if (!idle && Furnaces.Contains(def))
                    SmokeFrom(model, m, 3.6f, 0.75f, 12);
                else if (!idle && Hearths.Contains(def))
                    SmokeFrom(model, m, 3.0f, 0.3f, 10);
                return;
            }
            var size = new Vector3(10f, 5f, 9f);
            _buildings.Add(Art.Cube, walls, at + Vector3.up * 2.5f, rot, size);
            _buildings.Add(Art.Roof, Art.Rgb(110, 70, 50) * dim, at + Vector3.up * 5f, rot, new Vector3(10.8f, 3f, 9.6f));
            _buildings.Add(Art.Cylinder, Art.Rgb(90, 84, 80) * dim, at + rot * new Vector3(3f, 7f, 2f), Quaternion.identity,
                           new Vector3(1.2f, 2.5f, 1.2f));
            Door(at, rot, size);
            Windows(at, rot, size, perSide: 2, 2.4f, new Vector2(1.4f, 1.1f));
            // A furnace belches, a hearth just a curl.
            if (!idle && Furnaces.Contains(def)) Smoke(at + rot * new Vector3(3f, 9.6f, 2f),
                                                        3.6f, 0.75f, 12);
            else if (!idle && Hearths.Contains(def)) Smoke(at + rot * new Vector3(3f, 9.6f, 2f)
                                                            ,3.0f, 0.3f, 10);

            // The mill's tower and sails are added only on the primitive path; the kit path
            // returned above.
            if (def == Catalog.Mill)
            {
                // A mill: a round tower and two crossed sails.
                _buildings.Add(Art.Cylinder, Art.Rgb(200, 190, 170) * dim, at + rot * new Vector3(-7f, 5f, 0f),
                               Quaternion.identity, new Vector3(4f, 5f, 4f));
                for (int i = 0; i < 2; i++)
                    _buildings.Add(Art.Cube, Art.Rgb(230, 225, 210) * dim,
                                   at + rot * new Vector3(-7f, 9f, -2.3f), rot * Quaternion.Euler(0, 0, 45 + i * 90),
                                   new Vector3(12f, 1.2f, 0.2f));
            }
        }

        /// <summary>Whether a workplace is drawn as a workshop rather than a field, wood or pit.</summary>
        static bool IsWorkshop(WorkplaceDef def)
        {
            // Returns false for the same ten outputs DrawWorkplace draws without Workshop, so
            // DrawSite raises a workshop model only for defs that will become workshops; the two
            // lists must change together.
            switch (def.Output)
            {
                case Resource.Grain: case Resource.Fish: case Resource.Meat:
                case Resource.Wood: case Resource.Stone: case Resource.Clay:
                case Resource.Sand: case Resource.IronOre: case Resource.Wool:
                case Resource.Fruit:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>A hash of a string that is the same on every run.</summary>
        static int Stable(string s)
        {
            // Multiplies by 31 and adds each character, wrapping on overflow in C#'s default
            // unchecked context, then clears the sign bit so the result is never negative: "ab"
            // gives 17 * 31 + 97 = 624, then 624 * 31 + 98 = 19442.
            int hash = 17;
            foreach (char c in s) hash = hash * 31 + c;
            return hash & int.MaxValue;
        }

        /// <summary>A building site: the building rising inside its scaffold with a pile of
        /// materials beside it, or stakes and a growing floor where the kit has no model.</summary>
        void DrawSite(Vector3 at, Quaternion rot, ConstructionSite site, int seed, int epoch)
        {
            var kit = Kit;
            GameObject prefab = null;
            float footprint = 9.5f;
            // The kit path needs scaffolds and a house or workshop def; clearings, extraction
            // sites and every other def use the staked primitive.
            if (kit != null && kit.Scaffolds != null && kit.Scaffolds.Length > 0)
            {
                // Houses use the same prefab set, seed and width as DrawHouse, so the finished
                // house matches the one that rose.
                if (site.Def is HouseDef house)
                {
                    prefab = ArtSet.Pick(HouseModels(kit, house, epoch), seed);
                    footprint = Footprint(house);
                }
                else if (site.Def is WorkplaceDef work && IsWorkshop(work))
                {
                    prefab = ArtSet.Pick(ArtSet.Or(kit.StyleFor(epoch)?.Workshops, kit.Workshops), Stable(work.Id));
                    footprint = 10f;
                }
            }

            if (prefab != null)
            {
                // Progress stays 0 until the site is ready, and LaborDays below 1 counts as 1.
                float done = site.Ready ? Mathf.Clamp01(site.LaborDone / Mathf.Max(1f, site.Def.LaborDays)) : 0f;
                var model = Model.Of(prefab);
                var m = Fit(model, at, rot, footprint);
                // Height in world units. The rising matrix lowers the whole fitted model by (1 -
                // lerp(0.08, 1, done)) of it, in world space since the translation is on the left:
                // at done 0.5 it sits 46% below ground, and at done 1 it stands fully up.
                float height = model.Bounds.size.y * m.lossyScale.x;
                // The building rises out of the ground as the work is done.
                var rising = Matrix4x4.Translate(Vector3.down * (1f - Mathf.Lerp(0.08f, 1f, done)) * height) * m;
                // Nothing of the building shows before work starts; the scaffold and pile still
                // do.
                if (done > 0f) _buildings.Add(model, Far(prefab, false), rising);

                var scaffoldPrefab = ArtSet.Pick(kit.Scaffolds, seed);
                var scaffold = Model.Of(scaffoldPrefab);
                // The scaffold is 1.5 m wider than the building and may grow to reach that size.
                _buildings.Add(scaffold, Far(scaffoldPrefab, false), Fit(scaffold, at, rot, footprint + 1.5f, grow: true));

                // The pile stands on the building's local +X side, half the footprint plus 2.5 m
                // from its centre.
                var pilePrefab = ArtSet.Pick(kit.SitePiles, seed / 3);
                if (pilePrefab != null)
                {
                    var pile = Model.Of(pilePrefab);
                    if (pile != null && pile.Parts.Count > 0)
                        _buildings.Add(pile, Far(pilePrefab, false),
                            Fit(pile, at + rot * new Vector3(footprint * 0.5f + 2.5f, 0f, 0f), rot, 4f, grow: true));
                }
                return;
            }

            at = Land.OnGround(at);
            float progress = Mathf.Clamp01(site.LaborDone / Mathf.Max(1f, site.Def.LaborDays));
            // Clearings and extraction sites stake out 20 m, a manor 11 m, and anything else 7 m.
            bool wide = site.Def is ClearingDef || (site.Def is WorkplaceDef w && w.IsExtraction);
            float size = wide ? 20f : site.Def == Catalog.Manor ? 11f : 7f;
            var stake = Art.Rgb(214, 188, 140);
            for (int c = 0; c < 4; c++)
            {
                var corner = at + new Vector3(c % 2 == 0 ? -size / 2f : size / 2f, 2.5f,
                                              c < 2 ? -size / 2f : size / 2f);
                _buildings.Add(Art.Cylinder, stake, corner, Quaternion.identity, new Vector3(0.3f, 2.5f, 0.3f));
            }
            // Materials waiting until the site is ready to build.
            if (!site.Ready)
                _buildings.Add(Art.Cube, Art.Rgb(170, 150, 120), at + Vector3.up * 0.3f, Quaternion.identity,
                               new Vector3(size * 0.4f, 0.6f, size * 0.3f));
            // Floor height is four times progress with a 0.2 m minimum: half the labour done gives
            // a 2 m block.
            float rise = Mathf.Max(0.2f, progress * 4f);
            _buildings.Add(Art.Cube, Art.Rgb(186, 156, 110), at + Vector3.up * rise / 2f, Quaternion.identity,
                           new Vector3(size * 0.9f, rise, size * 0.9f));
        }

        /// <summary>
        /// Clears and refills the crowd batches and _drawn every frame. For each household member
        /// it picks a destination for the day (the keep for the retinue, a workplace, a site, a
        /// stall, their doorstep, or none), finds a street walk from home, and places the person
        /// along it by the time of day. People beyond PeopleDistance from the camera, and at night
        /// those standing still, are left out; the hashes keep each person's choices fixed within a
        /// day and let them change with the day number.
        /// </summary>
        void UpdatePeople()
        {
            _people.Clear();
            _peopleFar.Clear();
            _drawn.Clear();

            // now is compared with leave and back times given as shares of the day, and span below
            // is in the same unit.
            float now = Atmosphere.Now;
            // Night here means a lamp level above 0.6, stricter than the 0.02 at which lamps
            // switch on.
            bool night = Atmosphere.Lamps > 0.6f;
            // Seconds per day, clamped so the divisions below never see zero.
            float day = Mathf.Clamp(Atmosphere.SecondsPerDay, 1f, 1000000f);
            bool play = Atmosphere.Running;
            // The day number times a large odd constant is mixed into each idle person's hash, so
            // their outing changes from day to day.
            uint phase = (uint)(Game.World.Day * 374761393);

            // Crowd models from the kit; soldiers fall back on the folk.
            var kit = ArtSet.Current;
            var folk = kit != null ? kit.Folk : null;
            // Soldiers use the folk models when the kit has none; crowd rendering needs at least
            // one folk model, and capsules are drawn otherwise.
            var soldiers = kit != null && kit.Soldiers != null && kit.Soldiers.Length > 0
                ? kit.Soldiers : folk;
            bool crowds = folk != null && folk.Length > 0;
            var camera = _camera != null ? _camera.transform.position : Vector3.zero;
            float farthestSq = PeopleDistance * PeopleDistance;
            foreach (var s in Game.World.Settlements)
            {
                var t = _towns[s];
                var routes = RoutesOf(t);
                foreach (var home in s.Households)
                {
                    // A household whose home has a plot on the plan starts at that plot's door;
                    // one whose home has no plan plot starts at the layout's plot; one without a
                    // home starts at the camp.
                    var door = home.Home != null ? s.Plan.PlotOf(home.Home) : null;
                    foreach (var p in home.Members)
                    {
                        // Multiplying the id by 0x9E3779B1 scatters its bits; bytes 1, 2 and 3 of
                        // the result give ph, jx and jz between 0 and 1.
                        var h = (uint)(p.Id * unchecked((int)0x9E3779B1));
                        float ph = ((h >> 8) & 0xFF) / 255f;
                        float jx = ((h >> 16) & 0xFF) / 255f;
                        float jz = ((h >> 24) & 0xFF) / 255f;

                        // A separate per-person offset from -0.5 to 0.49 on X and Z, taken from
                        // remainders of the id and scaled up below to spread people around a door,
                        // plot or camp.
                        var jitter = new Vector3(p.Id * 7919 % 100 / 100f - 0.5f, 0, p.Id * 104729 % 100 / 100f - 0.5f);
                        Vector3 inside = door != null ? Door(t, door, jitter)
                                       : home.Home != null ? t.PlotOf(home.Home, home.Home.Def) + jitter * 6f
                                       : t.Camp + jitter * 30f;

                        // Where they go for the day, and when they leave and come back.
                        Vector3 at;
                        Quaternion? facing = null;
                        // Workers leave between 0.235 and 0.305 of the day and head back between
                        // 0.665 and 0.745.
                        float leave = 0.235f + 0.07f * ph;
                        float back = 0.665f + 0.08f * jx;
                        // Retinue members stand in a patch 18 m out along X and -18 along Z from
                        // the keep, spread by eight times the jitter.
                        bool guard = p.Employer == s.Retinue;

                        if (guard)
                            at = t.Keep + new Vector3(18, 0, -18) + jitter * 8f;
                        else if (p.Employer is Workplace w)
                            at = WorkSpot(t, w, w.Def, jitter);
                        else if (p.Employer is ConstructionSite site)
                            at = site.Replaces != null
                               ? WorkSpot(t, site.Replaces, site.Replaces.Def, jitter)
                               : WorkSpot(t, site, site.Def, jitter);
                        else
                        {
                            // Not at work: the market, outside their door, or at home.
                            uint h2 = (h ^ phase) * 2246822519u;
                            // Ten bits choose the outing, and two further ten-bit values set the
                            // times and placement.
                            float roll = (h2 & 0x3FF) / 1023f;
                            float at1 = ((h2 >> 10) & 0x3FF) / 1023f, at2 = ((h2 >> 20) & 0x3FF) / 1023f;
                            // Workers go to market with a 30% chance and others 15%; the next 30%
                            // stand at their door, and the rest stay in and are skipped. A worker
                            // who rolls 0.45 is past 0.30 but under 0.60, so stands at the door.
                            float marketShare = p.IsWorker ? 0.30f : 0.15f;

                            if (roll < marketShare)
                            {
                                // At a stall, facing it.
                                at = ShopperSpot(t, s, h2 >> 3, out var spot);
                                // Shoppers keep the stall-facing rotation, leave between 0.30 and
                                // 0.55 of the day, and return 0.05 to 0.12 later.
                                facing = spot;
                                leave = 0.30f + 0.25f * at1;
                                back = leave + 0.05f + 0.07f * at2;
                            }
                            else if (roll < marketShare + 0.3f)
                            {
                                // Out in front of their own door.
                                var facing2 = door != null ? new Vector3(door.Facing.X, 0, door.Facing.Z) : Vector3.forward;
                                // The doorstep spot is 1.5 to 3.5 m out from the door and up to 3
                                // m to either side, facing along the street one way or the other
                                // with some lean toward the front; without a plan plot, the front
                                // is world forward.
                                var side = Vector3.Cross(Vector3.up, facing2);
                                at = inside + facing2 * (1.5f + 2.0f * at1) + side * ((at2 - 0.5f) * 6f);
                                facing = Quaternion.LookRotation(side * (at1 < 0.5f ? 1f : -1f) + facing2 * (at2 - 0.5f));
                                leave = 0.27f + 0.12f * at1;
                                back = 0.60f + 0.12f * at2;
                            }
                            else continue;                      // at home all day
                        }

                        // From home to the destination; the same walk serves both going out and
                        // coming back.
                        var route = WalkOf(p, routes, t, inside, at);
                        float length = route.Length;
                        // Base pace is 1.05 to 1.6 per second from jz, raised so no walk takes
                        // more than a fifth of the day. With a 100 m route, a 600 s day and jz 0,
                        // the pace stays 1.05 and the walk spans about 0.159 of the day.
                        float speed = Mathf.Max(1.05f + 0.55f * jz, length / (0.20f * day));
                        float span = length / speed / day;
                        // Before the return time, u climbs from 0 to 1 after leaving; after it, u
                        // falls back to 0. Half a span after leaving, u is 0.5, which is 50 m
                        // along a 100 m route.
                        bool coming = now < back;
                        float u = coming
                            ? Mathf.Clamp01((now - leave) / Mathf.Max(span, 0.0001f))
                            : 1f - Mathf.Clamp01((now - back) / Mathf.Max(span, 0.0001f));
                        // u at or below 0 means the person has not left yet or is already home, so
                        // nothing is drawn.
                        if (u <= 0f) continue;
                        // Routes shorter than 2 m count as standing still.
                        bool moving = u < 1f && length > 2f;
                        float dist = u * length;
                        var point = route.PointAt(dist, out var tangent);
                        var pace = tangent * (coming ? 1f : -1f);
                        // Keep to one side of the way, less so near the ends.
                        float sway = (0.9f + 0.9f * ph)
                                   * Mathf.Clamp01(Mathf.Min(dist, length - dist) / 4f);
                        // The offset is to the right of the direction of travel, 0.9 to 1.8 m,
                        // shrinking to nothing within 4 m of either end, so people going and
                        // coming pass on opposite sides.
                        if (pace.sqrMagnitude > 0.0001f)
                            point += Vector3.Cross(Vector3.up, pace.normalized) * sway;

                        at = Land.OnGround(point);
                        // Culled by distance from the camera before being listed, so _drawn and
                        // the queries built on it only know people within 500 m.
                        if ((at - camera).sqrMagnitude > farthestSq) continue;
                        // Capsule half-height and crowd scale follow IsWorker: 1 and full size for
                        // workers, 0.65 and 0.7 otherwise.
                        float height = p.IsWorker ? 1.0f : 0.65f;
                        // At night only those on the move are out.
                        if (!night || moving) _drawn.Add((p, s, at));

                        // Capsule fallback: retinue members in red, everyone else in one of five
                        // colours by id.
                        if (!crowds)
                        {
                            if (night && !moving) continue;
                            _people.Add(Art.Capsule, guard ? SoldierRed : Clothes[p.Id % Clothes.Length],
                                        at + Vector3.up * height, Quaternion.identity,
                                        new Vector3(0.55f, height, 0.55f));
                        }
                        else
                        {
                            // The model is chosen by id, from the soldiers for the retinue and
                            // from the folk otherwise.
                            var crowd = guard ? soldiers[p.Id % soldiers.Length] : folk[p.Id % folk.Length];
                            if (night && !moving) continue;
                            // The walk cycle runs only while moving and while the game runs, so
                            // paused figures hold still.
                            float cycle = moving && play ? crowd.Cycles(speed) : 0f;
                            // The share of the route covered in half a second at this pace; engage
                            // eases from 0 to 1 over that share at each end, blending the standing
                            // facing into the walking direction.
                            float footShare = 0.5f * speed / Mathf.Max(length, 0.001f);
                            // Turning into the walk at the start and out of it at the end.
                            float engage = moving ? Mathf.SmoothStep(0f, 1f,
                                Mathf.Min(u, 1f - u) / footShare) : 0f;
                            // Standing facing: the stall or doorstep facing when one was chosen,
                            // else a fixed angle from the id.
                            var faced = facing ?? Quaternion.Euler(0, (p.Id * 47) % 360, 0);
                            var rot = moving && pace.sqrMagnitude > 0.0001f
                                ? Quaternion.Slerp(faced, Quaternion.LookRotation(pace), engage)
                                : faced;
                            // The fractional part of the id times the golden ratio, which spreads
                            // animation phases evenly across people.
                            float off = (p.Id * 0.618034f) % 1f;
                            var m = Matrix4x4.TRS(at, rot, CrowdPose.Scale(off,
                                cycle, engage, p.IsWorker ? 1f : 0.7f));
                            // Within 90 m each sub-mesh of the near model is added with its
                            // material; farther away, the far mesh and its materials are added,
                            // both under the same matrix.
                            if ((at - camera).sqrMagnitude < PeopleNear * PeopleNear)
                            {
                                for (int sub = 0; sub < crowd.Materials.Length; sub++)
                                    _people.Add(crowd.Mesh, sub, crowd.Materials[sub], m);
                            }
                            else
                            {
                                for (int sub = 0; sub < crowd.FarMaterials.Length; sub++)
                                    _peopleFar.Add(crowd.FarMesh, sub, crowd.FarMaterials[sub], m);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>The townsperson nearest the aim of a ray, if any.</summary>
        public (Person person, Settlement town)? PersonAt(Ray ray)
        {
            // Scores each drawn person by how far the ray passes from a point 0.9 m above their
            // feet, relative to a tolerance that widens with distance: 0.7 m at the ray's origin
            // and 1.3 m at 100 m. The lowest ratio under 1 wins, and people behind the origin are
            // ignored.
            float best = float.MaxValue;
            (Person, Settlement)? any = null;
            foreach (var (p, s, at) in _drawn)
            {
                var c = at + Vector3.up * 0.9f;
                float along = Vector3.Dot(c - ray.origin, ray.direction);
                if (along <= 0) continue;
                // Perpendicular distance from the point to the ray's line; it relies on Unity's
                // Ray keeping its direction normalized.
                float miss = Vector3.Cross(ray.direction, c - ray.origin).magnitude;
                float tolerance = 0.7f + along * 0.006f;   // wider with distance
                if (miss < tolerance && miss / tolerance < best)
                {
                    best = miss / tolerance;
                    any = (p, s);
                }
            }
            return any;
        }

        /// <summary>The trees planted, by 40 m cell.</summary>
        readonly Dictionary<Vector2Int, List<Vector3>> _trees =
            new Dictionary<Vector2Int, List<Vector3>>();

        /// <summary>
        /// Trees are binned into 40 m square cells by the floor of x and z over 40, so negative
        /// coordinates fall into negative cells.
        /// </summary>
        void RememberTree(Vector3 p)
        {
            var cell = new Vector2Int(Mathf.FloorToInt(p.x / 40f), Mathf.FloorToInt(p.z / 40f));
            if (!_trees.TryGetValue(cell, out var list)) _trees[cell] = list = new List<Vector3>();
            list.Add(p);
        }

        /// <summary>The nearest planted tree within a radius, looked for in the cells around a point.</summary>
        public Vector3? NearestTree(Vector3 at, float radius)
        {
            // Searches only the point's cell and its eight neighbours, so a tree farther than one
            // cell away is never returned whatever the radius; distances are measured
            // horizontally.
            Vector3? best = null;
            float bestSq = radius * radius;
            int x0 = Mathf.FloorToInt(at.x / 40f), z0 = Mathf.FloorToInt(at.z / 40f);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (_trees.TryGetValue(new Vector2Int(x0 + dx, z0 + dz), out var list))
                        foreach (var p in list)
                        {
                            var d = (p - at).Flat().sqrMagnitude;
                            if (d < bestSq) { bestSq = d; best = p; }
                        }
            return best;
        }

        /// <summary>Water near a point: the first spot below the water line found walking
        /// rings outward from it.</summary>
        public Vector3? NearestWater(Vector3 at, float radius)
        {
            // Tests rings every 3 m out to the radius, twelve directions 30° apart on each ring,
            // and returns the first point whose height is below -0.3 m; the answer comes from the
            // innermost ring holding water, not always the nearest point. A radius under 3 finds
            // nothing.
            for (float r = 3f; r <= radius; r += 3f)
                for (int dir = 0; dir < 12; dir++)
                {
                    var q = at + Quaternion.Euler(0, dir * 30f, 0) * Vector3.forward * r;
                    if (Land.Height(q.x, q.z) < -0.3f) return q;
                }
            return null;
        }

        /// <summary>The drawn person of a town nearest a point.</summary>
        public Person AnyoneNear(Settlement town, Vector3 point)
        {
            // Only people drawn this frame are considered, so at night just those walking; returns
            // null when none of the town's people are drawn.
            Person best = null;
            float bestSq = float.MaxValue;
            foreach (var (p, s, at) in _drawn)
                if (ReferenceEquals(s, town) && (at - point).sqrMagnitude < bestSq)
                { bestSq = (at - point).sqrMagnitude; best = p; }
            return best;
        }

        /// <summary>Where a person stands now, if they are being drawn.</summary>
        public Vector3? WhereIs(Person person)
        {
            // Null when the person is at home, beyond 500 m, or standing still at night.
            foreach (var (p, s, at) in _drawn)
                if (ReferenceEquals(p, person)) return at;
            return null;
        }

        /// <summary>The nearest town whose grounds a world point lies in, if any.</summary>
        public TownLayout TownAt(Vector3 world)
        {
            TownLayout best = null;
            // Distances are horizontal; a town counts up to 310 m from its centre, and the nearest
            // one wins.
            float bestDistance = 310f;
            foreach (var t in _layouts)
            {
                float d = VectorExtensions.Flat(world - t.Center).magnitude;
                if (d < bestDistance) { bestDistance = d; best = t; }
            }
            return best;
        }

        /// <summary>A town's street network, rebuilt when its roads change.</summary>
        TownRoutes RoutesOf(TownLayout town)
        {
            // Builds routes on first use and rebuilds them when the plan's roads version differs.
            // A rebuild empties every cached walk in all towns, because the cache is shared.
            if (!_routes.TryGetValue(town, out var routes)) _routes[town] = routes = new TownRoutes();
            if (routes.Version != town.Plan.RoadsVersion)
            {
                routes.Build(town.Plan);
                _walks.Clear();
            }
            return routes;
        }

        /// <summary>A person's way from one place to another along the streets, kept while
        /// neither end nor the streets change.</summary>
        Walk WalkOf(Person p, TownRoutes routes, TownLayout town, Vector3 from, Vector3 to)
        {
            // A cached walk is reused while the routes version matches and both ends lie within
            // 0.1 m of those it was made for; otherwise a new way is found between the spots
            // SpotOf gives for the two ends and turned into world points.
            if (_walks.TryGetValue(p, out var cached) && cached.version == routes.Version
                && (cached.from - from).sqrMagnitude < 0.01f && (cached.to - to).sqrMagnitude < 0.01f)
                return cached.walk;
            var way = routes.Way(town.SpotOf(from), town.SpotOf(to));
            var points = new List<Vector3>(way.Count);
            foreach (var spot in way) points.Add(town.At(spot));
            var walk = new Walk(points);
            _walks[p] = (from, to, routes.Version, walk);
            return walk;
        }

        /// <summary>Just inside a plot's front, a little to one side.</summary>
        static Vector3 Door(TownLayout town, Plot plot, Vector3 jitter)
        {
            // 32% of the plot's size from its centre toward the front, and up to a metre to either
            // side by the jitter.
            var facing = new Vector3(plot.Facing.X, 0, plot.Facing.Z);
            var side = Vector3.Cross(Vector3.up, facing);
            return town.At(plot.At) + facing * (plot.Size * 0.32f) + side * (jitter.x * 2f);
        }

        /// <summary>Where a worker stands at a building: spread over open ground, or along
        /// the front of the building.</summary>
        static Vector3 WorkSpot(TownLayout town, object building, BuildingDef def, Vector3 jitter)
        {
            // Without a plot on the plan, workers gather within 4 m of the layout's plot. On field
            // blocks they spread up to 35% of the plot's size each way; elsewhere they stand in
            // front, 36% of the size out plus up to a metre, and up to 30% of the size to either
            // side.
            var plot = town.Plan.PlotOf(building);
            if (plot == null) return town.PlotOf(building, def) + jitter * 8f;
            var facing = new Vector3(plot.Facing.X, 0, plot.Facing.Z);
            var side = Vector3.Cross(Vector3.up, facing);
            if (plot.Kind == BlockKind.Fields)
                return town.At(plot.At) + facing * (jitter.z * plot.Size * 0.7f) + side * (jitter.x * plot.Size * 0.7f);
            return town.At(plot.At) + facing * (plot.Size * 0.36f + jitter.z * 2f) + side * (jitter.x * plot.Size * 0.6f);
        }
    }
}
