/*
 * Exercises the 3D client through Play: camera panning, turning, zoom limits and switching to the
 * lord avatar; the lord walking, running and working with E; and the world renderer's meshes,
 * shader globals and rebuilds. Draw checks read Graphics.frameDraws, recorded per draw with mesh,
 * material, instance count and first position, and identify each kind of object by mesh and colour
 * through Art.Mat. Rig, World and the local Region lookup fetch live objects on every call, so
 * objects from before a rebuild can be compared with new ones.
 */
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using Xunit;

namespace TheGreatGame.Tests;

[Collection("Engine")]
public class ViewTests
{
    static CameraRig Rig => Camera.main.GetComponent<CameraRig>();
    static WorldView World => UnityEngine.Object.FindAnyObjectByType<WorldView>();

    /// <summary>
    /// Teleports the lord onto the ground under at, half a unit above it; the controller is
    /// switched off only while the position is written.
    /// </summary>
    static void Put(LordAvatar lord, Vector3 at)
    {
        var body = lord.GetComponent<CharacterController>();
        body.enabled = false;
        lord.transform.position = World.Land.OnGround(at) + Vector3.up * 0.5f;
        body.enabled = true;
    }

    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>
    /// Sums instances drawn with that mesh and the material Art.Mat returns for the colour.
    /// </summary>
    static int Instances(Mesh mesh, Color color) =>
        Graphics.frameDraws.Where(d => d.mesh == mesh && d.material == Art.Mat(color)).Sum(d => d.instances);

    [Fact]
    public void TheCameraPansTurnsZoomsOrbitsAndSwitchesToTheLord()
    {
        var play = new Play();
        var cam = Camera.main.transform;
        // Walking hints are absent in strategy mode.
        Assert.DoesNotContain("W A S D · идти", play.Do("screen"));

        var at = cam.position;
        play.Do("hold w 10");
        // Holding W moves the camera more than 5 units along its forward axis while its height
        // stays within 0.01.
        Assert.True(Vector3.Dot(cam.position - at, cam.forward) > 5f && Mathf.Abs(cam.position.y - at.y) < 0.01f);
        at = cam.position;
        play.Do("hold leftArrow 10");
        Assert.True(Vector3.Dot(cam.position - at, cam.right) < -5f);
        var facing = cam.forward;
        play.Do("hold q 10");
        Assert.True(Vector3.Dot(facing, cam.forward) < 0.995f);

        float high = cam.position.y;
        // Scrolling in lowers the camera by more than 5; after 25 outward scrolls one more leaves
        // the height unchanged.
        play.Do("scroll 1");
        Assert.True(cam.position.y < high - 5f);
        for (int i = 0; i < 25; i++) play.Do("scroll -1");
        high = cam.position.y;
        play.Do("scroll -1");
        Assert.Equal(high, cam.position.y, 2);                 // the far bound holds

        facing = cam.forward;
        // A right drag turns the view; a middle drag then pans it more than 50 units.
        play.Do("drag right 200 0");
        Assert.True(Vector3.Dot(facing, cam.forward) < 0.95f);
        at = cam.position;
        play.Do("drag middle 100 100");
        Assert.True(Vector3.Distance(at, cam.position) > 50f);

        // Tab from an open Laws window switches to lord mode and shows the walking hints.
        string screen = play.Do("press Законы", "key tab");
        Assert.Equal(ViewMode.Lord, Rig.Mode);
        Assert.Contains("[К карте] {selected}", screen);
        Assert.Contains("W A S D · идти", screen);
        Assert.DoesNotContain("[Законы] {selected}", screen);             // Tab, like «Лорд», closes the window
        screen = play.Do("press К карте");
        Assert.Equal(ViewMode.Strategy, Rig.Mode);
        Assert.DoesNotContain("W A S D · идти", screen);
        play.Do("press Лорд");
        Assert.Equal(ViewMode.Lord, Rig.Mode);
        // Tab to strategy, B, then Tab back to lord mode: the result is lord mode with Стройка not
        // selected.
        screen = play.Do("key tab", "key b", "key tab");
        Assert.Equal(ViewMode.Lord, Rig.Mode);
        Assert.DoesNotContain("[Стройка] {selected}", screen);
        play.Do("key tab");
        Assert.Equal(ViewMode.Strategy, Rig.Mode);
    }

    [Fact]
    public void TheLordWalksRunsFasterAndKeepsToTheGround()
    {
        var play = new Play();
        var lord = Rig.Lord;
        var land = World.Land;
        // Up a hillside out of town, the way the camera looks (yaw 30°).
        var ahead = new Vector3(0.5f, 0f, 0.866f);
        Put(lord, World.Town(Play.Game.Player).Center + ahead * 850f);
        play.Do("key tab", "frames 5");
        // Off is the vertical gap between the lord and the terrain height under him.
        float Off() => Mathf.Abs(lord.transform.position.y - land.Height(lord.transform.position.x, lord.transform.position.z));

        var from = lord.transform.position;
        play.Do("hold w 30");
        var walked = lord.transform.position;
        Assert.True(Off() < 0.3f);
        play.Do("hold leftShift+w 30");
        Assert.True(Off() < 0.3f);

        float walk = Flat(walked - from).magnitude, run = Flat(lord.transform.position - walked).magnitude;
        // Over equal 30-frame holds, walking must cover more than 2 units and running more than
        // twice that.
        Assert.True(walk > 2f && run > walk * 2f);
        Assert.True(Vector3.Dot(Flat(walked - from).normalized, ahead) > 0.95f);
        Assert.True(Mathf.Abs(lord.transform.position.y - from.y) > 0.5f);   // the ground rose or fell under him
    }

    [Fact]
    public void TheLordBuildsASiteCutsWoodAndFishesWithE()
    {
        var play = new Play();
        var game = Play.Game;
        var lord = Rig.Lord;
        // A free block is laid out first so the new house site has a plot.
        Planner.LayOutSomewhere(game.World, game.Player, BlockKind.Homes, 4, free: true);
        var site = game.World.StartConstruction(game.Player, Catalog.WoodenHouse, 1f);
        Put(lord, World.Town(game.Player).PlotOf(site, site.Def) + new Vector3(3f, 0f, 0f));

        // Three units from the plot in lord mode, the E hint offers to help build.
        Assert.Contains("E — помочь строить: Изба", play.Do("key tab", "frames 20"));
        string screen = play.Do("key e", "press ▶▶▶▶", "frames 30 0.5");
        Assert.True(site.LaborDone > 1f);
        Assert.Contains("Строите: Изба, +", screen);
        // Moving with W ends the work, reports it on screen and logs it as the latest world event.
        screen = play.Do("hold w 2");
        Assert.Contains("Вы поработали на стройке", screen);
        Assert.StartsWith("Лорд сам строил", game.World.Events[^1].Text);

        // Nearest tree within 20 units of a point 325 forward of the centre; ! and Value assume
        // one is found.
        var tree = World.NearestTree(World.Town(game.Player).Center + Vector3.forward * 325f, 20f)!.Value;
        Put(lord, tree + new Vector3(3f, 0f, 0f));
        Assert.Contains("E — рубить лес", play.Do("frames 2"));
        float wood = game.Player.Stock[Resource.Wood];
        Assert.Contains("Рубите лес: +", play.Do("key e", "frames 10"));
        Assert.True(game.Player.Stock[Resource.Wood] > wood);

        // In the fishing town E where nothing is at hand does nothing; its lake lies south-west (232°) of the centre.
        play.Do("press ❚❚", "frames 1 0.0166667", "key tab", "choose Лесной Брод", "frames 2", "key tab");
        screen = play.Do("key e", "frames 20");
        Assert.False(Rig.Lord.Working);
        Assert.DoesNotContain("E —", screen);
        // Turning the view and running 1680 frames brings the lord to the lake shore.
        play.Do("drag right 808 0", "hold leftShift+w 1680");
        Assert.Contains("E — ловить рыбу", play.Do("frames 20"));
        float fish = game.Player.Stock[Resource.Fish];
        Assert.Contains("Ловите рыбу: +", play.Do("key e", "press ▶▶▶▶", "frames 30 0.5"));
        Assert.Contains("Вы наловили рыбы: ", play.Do("hold w 2"));
        // The catch goes to game.Player, which is now the chosen town.
        Assert.True(game.Player.Stock[Resource.Fish] > fish);
        Assert.StartsWith("Лорд сам наловил рыбы", game.World.Events[^1].Text);
    }

    [Fact]
    public void TheViewDrawsTheCountryAndRebuildsOnChange()
    {
        var play = new Play();
        var game = Play.Game;
        var world = World;
        GameObject Region() => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)
            .Single(o => o.name == "Region" && o.transform.parent == null);
        var parts = Region().transform.Cast<Transform>().Select(t => t.gameObject).ToList();
        var ground = parts.Single(p => p.name == "Ground");
        // The ground is a mesh of more than 1000 vertices with a collider.
        Assert.True(ground.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 1000);
        Assert.NotNull(ground.GetComponent<MeshCollider>());
        Assert.Contains(parts, p => p.name == "Water");
        var river = world.Land.River;                                                      // from the spring to the lake
        // The river's last point lies below the water level.
        Assert.True(river.Count > 1 && world.Land.Height(river[^1].x, river[^1].y) < Land3D.WaterLevel);

        Assert.Equal(3, Instances(Art.Cylinder, Art.Rgb(150, 146, 136)));                 // the keeps
        // Every camp resident is drawn as one cone of this colour.
        Assert.Equal(game.World.Settlements.Sum(s => s.CampResidents), Instances(Art.Cone, Art.Rgb(200, 186, 150)));
        Assert.True(world.PeopleDrawn > 0);
        Assert.True(Graphics.frameDraws.Where(d => d.mesh == Art.BirdMesh).Sum(d => d.instances) > 0);
        // The z of each _TownPos entry is 1 for the player's town and 0 for the others, so the
        // player here is the third settlement.
        var towns = (Vector4[])Shader.GetGlobal("_TownPos");
        Assert.Equal(new[] { 0f, 0f, 1f }, towns.Take(3).Select(t => t.z));                // the player's town
        // One plan-mask layer per town, three in all.
        Assert.Equal(3, ((Texture2DArray)Shader.GetGlobal("_PlanMasks")).depth);

        // A new site is drawn on its plot and rises with its labour.
        Planner.LayOutSomewhere(game.World, game.Player, BlockKind.Homes, 4, free: true);
        var site = game.World.StartConstruction(game.Player, Catalog.WoodenHouse, 1f);
        var plot = world.Town(game.Player).PlotOf(site, site.Def);
        // SiteTop is the highest first position among site-coloured draws within 1 unit of the
        // plot horizontally.
        float SiteTop() => Graphics.frameDraws.Where(d => d.material == Art.Mat(Art.Rgb(186, 156, 110))
            && Flat(d.first - plot).magnitude < 1f).Max(d => d.first.y);
        play.Do("frames 1");
        float low = SiteTop();
        // Half the labour days done must raise the drawn site by more than 0.5.
        site.LaborDone = site.Def.LaborDays / 2f;
        var sun = RenderSettings.sun.transform.forward;
        play.Do("press ▶▶▶▶", "frames 40 0.5");                                        // a day passes, into the night
        Assert.True(SiteTop() > low + 0.5f);
        // The sun has turned, a point light is on and no birds are drawn after the day passes.
        Assert.True(Vector3.Dot(sun, RenderSettings.sun.transform.forward) < 0.98f);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None), l => l.type == LightType.Point && l.enabled);
        Assert.Equal(0, Graphics.frameDraws.Where(d => d.mesh == Art.BirdMesh).Sum(d => d.instances));

        // Done, it is a house; an epoch and a takeover rebuild the country.
        int roofs = Instances(Art.Roof, Art.Rgb(186, 160, 92));
        var roof = Art.Roof;                                                           // its faces look outwards
        Assert.All(Enumerable.Range(0, roof.vertices.Length), i => Assert.True(Vector3.Dot(roof.normals[i], roof.vertices[i] - Vector3.up * 0.3f) > 0f));
        // A model built from a single cube has walls equal to its bounds.
        var composed = Model.Compose((Art.Cube, Art.Mat(Color.white), Matrix4x4.Translate(Vector3.up)));
        Assert.Equal(composed.Bounds, composed.Walls);
        // Finishing the labour turns the site into a house, drawn with one more roof once paused.
        LordWork.Build(game.World, game.Player, site, site.Def.LaborDays);
        play.Do("press ❚❚");
        Assert.Equal(roofs + 1, Instances(Art.Roof, Art.Rgb(186, 160, 92)));
        var before = Region();
        // An epoch change rebuilds the Region object.
        game.Player.Epoch = 2;
        play.Do("frames 1");
        Assert.NotSame(before, Region());
        before = Region();
        play.Do("choose Лесной Брод", "frames 2");
        Assert.NotSame(before, Region());
        // After choosing the first town, its flag moves to the first entry and the lord stands
        // within 60 units of its centre.
        Assert.Equal(new[] { 1f, 0f, 0f }, ((Vector4[])Shader.GetGlobal("_TownPos")).Take(3).Select(t => t.z));
        Assert.True(Flat(Rig.Lord.transform.position - world.Town(game.Player).Center).magnitude < 60f);
    }
}
