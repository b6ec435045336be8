/*
 * Builds the whole playable scene in code: floor and table, the green tray, the jointed arm with
 * its gripper, three graspable cubes, camera, lights, a global post-processing volume and the game
 * managers. Small helpers make empty nodes, coloured primitives, arm links, lights and HDRP
 * materials. Everything hangs under one inactive root. The managers are wired to the arm, camera,
 * tray and lights and to each other by assigning public fields, and the root is switched on only
 * as the last step.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Braccio > Ricostruisci scena: la stanza col tavolo, il cestino verde, il braccio con la pinza, gli
/// oggetti dell'allenamento, la telecamera, le luci e i gestori dei giochi. Tutto nasce sotto una radice
/// spenta, con i campi pubblici già collegati; accendendo la radice ogni Awake trova i suoi riferimenti.
/// </summary>
public static class SceneBuilder
{
    public static void Build()
    {
        var room = new GameObject("Stanza");
        // Components added while the root is inactive don't get Awake yet. If it were activated
        // before the wiring below, every Awake would see null references.
        room.SetActive(false);
        var root = room.transform;

        // pavimento e tavolo: il piano del tavolo è a quota 0
        Part(PrimitiveType.Cube, "pavimento", root, new Vector3(0, -0.775f, 0), new Vector3(6, 0.05f, 6), Mat(0.35f, 0.3f, 0.27f), true);
        Part(PrimitiveType.Cube, "tavolo", root, new Vector3(0, -0.02f, 0.1f), new Vector3(1.1f, 0.04f, 0.8f), Mat(0.55f, 0.4f, 0.25f), true);

        // cestino verde a destra della scacchiera, alla portata del braccio: fondo e quattro pareti
        var tray = Node("cestino", root, new Vector3(0.17f, 0, 0.1f));
        var green = Mat(0.2f, 0.65f, 0.25f);
        // The bottom slab spans y 0 to 0.004, so it rests on the table top.
        Part(PrimitiveType.Cube, "fondo", tray, new Vector3(0, 0.002f, 0), new Vector3(0.1f, 0.004f, 0.1f), green, true);
        for (int i = 0; i < 4; i++)
        {
            // i = 0..3 gives +x, -x, +z, -z. Walls sit 0.048 from the centre and are 0.004 thick,
            // so their outer faces meet the 0.1 floor's edges at 0.05. They are 0.03 tall, centred
            // at 0.015 so they stand on the table.
            var d = new Vector3(i == 0 ? 1 : i == 1 ? -1 : 0, 0, i == 2 ? 1 : i == 3 ? -1 : 0);
            Part(PrimitiveType.Cube, "parete", tray, d * 0.048f + Vector3.up * 0.015f,
                 d.x != 0 ? new Vector3(0.004f, 0.03f, 0.1f) : new Vector3(0.1f, 0.03f, 0.004f), green, true);
        }

        // il braccio: ogni snodo lungo il +y del precedente, come calcola RobotArm.Forward
        var armGo = Node("braccio", root, Vector3.zero);
        var arm = armGo.gameObject.AddComponent<RobotArm>();
        Material grey = Mat(0.25f, 0.25f, 0.28f), orange = Mat(0.95f, 0.5f, 0.1f);
        Part(PrimitiveType.Cylinder, "base", armGo.transform, new Vector3(0, 0.02f, 0), new Vector3(0.09f, 0.02f, 0.09f), grey, false);
        // Each joint is a child of the previous one, offset along its parent's local +y by the
        // arm's length constant. Rotating one joint therefore carries every later joint and the
        // tcp with it.
        arm.j1 = Node("j1", armGo.transform, Vector3.zero);
        arm.j2 = Node("j2", arm.j1, Vector3.up * RobotArm.H2);
        arm.j3 = Node("j3", arm.j2, Vector3.up * RobotArm.L1);
        arm.j4 = Node("j4", arm.j3, Vector3.up * RobotArm.L2);
        arm.j5 = Node("j5", arm.j4, Vector3.up * RobotArm.WRIST_TO_J5);
        arm.tcp = Node("tcp", arm.j5, Vector3.up * RobotArm.J5_TO_TCP);
        // Each visible link is attached to the joint where it starts and has the same length as
        // that joint's offset to the next, so it reaches exactly to the next joint.
        Link(arm.j1, RobotArm.H2, 0.05f, grey);
        Link(arm.j2, RobotArm.L1, 0.03f, orange);
        Link(arm.j3, RobotArm.L2, 0.03f, orange);
        Link(arm.j4, RobotArm.WRIST_TO_J5, 0.025f, grey);

        // la pinza sul polso: corpo, due dita con la sonda in punta, zona di presa alla punta
        var grip = arm.j5.gameObject.AddComponent<Gripper>();
        arm.gripper = grip;
        Part(PrimitiveType.Cube, "corpo pinza", arm.j5, new Vector3(0, 0.05f, 0), new Vector3(0.05f, 0.018f, 0.025f), grey, false);
        // The finger height comes from the Gripper's own fingerY value. The fingers start 0.02
        // either side of the wrist axis.
        grip.fingerL = Node("dito sinistro", arm.j5, new Vector3(-0.02f, grip.fingerY, 0));
        grip.fingerR = Node("dito destro", arm.j5, new Vector3(0.02f, grip.fingerY, 0));
        arm.probes = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            var f = i == 0 ? grip.fingerL : grip.fingerR;
            // The jaw is centred 0.0045 above its finger and is 0.03 tall, so it spans -0.0105 to
            // 0.0195. The probe placed at 0.0195 marks the jaw's tip.
            Part(PrimitiveType.Cube, "ganascia", f, new Vector3(0, 0.0045f, 0), new Vector3(grip.fingerThickness, 0.03f, 0.012f), grey, false);
            arm.probes[i] = Node("sonda", f, new Vector3(0, 0.0195f, 0));
        }
        grip.grabZone = arm.tcp;

        // oggetti dell'allenamento: GameManager li sparge davanti al braccio
        var objects = new Grabbable[3];
        string[] names = { "cubetto rosso", "cubetto blu", "cubetto giallo" };
        Color[] colors = { new Color(0.85f, 0.15f, 0.1f), new Color(0.15f, 0.3f, 0.9f), new Color(0.95f, 0.85f, 0.1f) };
        for (int i = 0; i < objects.Length; i++)
        {
            // The cubes sit at x = 0, -0.1, -0.2. With y 0.011 and size 0.02 their bottoms are 1
            // mm above the table, so they settle onto it under their rigidbodies. Their gripWidth
            // matches the 0.02 cube size.
            var o = Part(PrimitiveType.Cube, names[i], root, new Vector3(-0.1f * i, 0.011f, 0.2f), Vector3.one * 0.02f, Mat(colors[i].r, colors[i].g, colors[i].b), true);
            o.AddComponent<Rigidbody>().mass = 0.02f;
            objects[i] = o.AddComponent<Grabbable>();
            objects[i].label = names[i];
            objects[i].gripWidth = 0.02f;
        }

        // telecamera principale, che orbita attorno al tavolo o segue la pinza
        var camGo = Node("Telecamera", root, new Vector3(0, 0.5f, -0.5f)).gameObject;
        // The MainCamera tag is what Camera.main looks up.
        camGo.tag = "MainCamera";
        camGo.AddComponent<Camera>();
        camGo.AddComponent<HDAdditionalCameraData>();
        var cam = camGo.AddComponent<OrbitCamera>();
        cam.follow = arm.tcp; cam.armBase = arm.j1;

        // aiuto a terra: asta sotto la pinza e punto sul tavolo
        var aim = Mat(0.3f, 0.9f, 1f);
        // Both aim markers start at the origin without colliders. They are handed to the arm
        // controller as aimRod and aimDot.
        var rod = Part(PrimitiveType.Cylinder, "asta di mira", root, Vector3.zero, Vector3.one * 0.001f, aim, false).transform;
        var dot = Part(PrimitiveType.Cylinder, "punto di mira", root, Vector3.zero, new Vector3(0.006f, 0.0003f, 0.006f), aim, false).transform;

        // luci: sole e luna, un raggio dalla finestra, una lampada, una candela
        var sun = Lamp("Sole", root, new Vector3(0, 3, 0), LightType.Directional, 100000f, Color.white);
        var moon = Lamp("Luna", root, new Vector3(0, 3, 0), LightType.Directional, 0.6f, new Color(0.7f, 0.8f, 1f));
        var beam = Lamp("raggio finestra", root, new Vector3(-1.5f, 1.2f, 0.3f), LightType.Spot, 3000f, Color.white);
        var lamp = Lamp("lampada", root, new Vector3(-0.6f, 0.9f, 0.9f), LightType.Point, 600f, new Color(1f, 0.8f, 0.6f));
        Material glass = Mat(0.8f, 0.9f, 1f), flame = Mat(1f, 0.6f, 0.2f);
        // Emissive values above 1 make the glass and flame glow. The flame's is far brighter than
        // the window's.
        glass.SetColor("_EmissiveColor", new Color(2f, 2.2f, 2.5f));
        flame.SetColor("_EmissiveColor", new Color(40f, 20f, 5f));
        Part(PrimitiveType.Cube, "finestra", root, new Vector3(-1.6f, 1.2f, 0.3f), new Vector3(0.02f, 8f, 1.8f), glass, false);
        var candle = Node("candela", root, new Vector3(0.45f, 0, 0.4f));
        Part(PrimitiveType.Cylinder, "cera", candle, new Vector3(0, 0.04f, 0), new Vector3(0.025f, 0.04f, 0.025f), Mat(0.95f, 0.92f, 0.85f), false);
        Part(PrimitiveType.Sphere, "fiamma", candle, new Vector3(0, 0.09f, 0), new Vector3(0.008f, 0.02f, 0.008f), flame, false);
        // The light sits at local height 0.1, just above the flame centred at 0.09.
        Lamp("luce candela", candle, new Vector3(0, 0.1f, 0), LightType.Point, 15f, new Color(1f, 0.7f, 0.4f));

        // volume globale: esposizione, illuminazione globale, riflessi, nebbia, tonemapping
        var volume = Node("Volume", root, Vector3.zero).gameObject.AddComponent<Volume>();
        volume.isGlobal = true;
        // The profile is created at runtime, so each added override starts from its default
        // settings.
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.profile.Add<Exposure>(); volume.profile.Add<GlobalIllumination>(); volume.profile.Add<ScreenSpaceReflection>();
        volume.profile.Add<Fog>(); volume.profile.Add<Tonemapping>();

        // i gestori, collegati fra loro
        var mgr = Node("Gestione", root, Vector3.zero).gameObject;
        var game = mgr.AddComponent<GameManager>();
        var board = mgr.AddComponent<BoardGameManager>();
        var ctl = mgr.AddComponent<ArmController>();
        var menu = mgr.AddComponent<MainMenu>();
        var quality = mgr.AddComponent<RenderQuality>();
        var day = mgr.AddComponent<DayNight>();
        // The same arm, controller, camera and tray objects are shared by several managers, all
        // placed on the single Gestione object.
        game.arm = arm; game.controller = ctl; game.objects = objects; game.tray = tray;
        board.arm = arm; board.controller = ctl; board.cam = cam; board.tray = tray;
        board.mats = new GameMaterials
        {
            white = Mat(0.92f, 0.9f, 0.85f), black = Mat(0.12f, 0.1f, 0.1f), xMat = Mat(0.85f, 0.2f, 0.2f), oMat = Mat(0.2f, 0.4f, 0.9f),
            gold = Mat(0.9f, 0.75f, 0.2f), lightSq = Mat(0.93f, 0.85f, 0.7f), darkSq = Mat(0.55f, 0.4f, 0.25f), frame = Mat(0.35f, 0.22f, 0.12f),
            trisCell = Mat(0.9f, 0.9f, 0.85f), trisLine = Mat(0.2f, 0.2f, 0.2f), text = new Material(Shader.Find("HDRP/Unlit")),
        };
        board.hlMove = Mat(0.95f, 0.85f, 0.35f); board.hlLegal = Mat(0.3f, 0.8f, 0.3f); board.hlHint = Mat(0.3f, 0.6f, 1f);
        board.hlCheck = Mat(1f, 0.2f, 0.1f); board.hlError = Mat(0.9f, 0f, 0.3f); board.hlSelect = Mat(1f, 1f, 0.3f);
        ctl.arm = arm; ctl.game = game; ctl.cam = cam; ctl.board = board; ctl.menu = menu; ctl.aimRod = rod; ctl.aimDot = dot;
        menu.training = game; menu.board = board; menu.controller = ctl; menu.cam = cam; menu.quality = quality;
        quality.volume = volume; quality.sun = sun;
        day.sun = sun; day.moon = moon; day.volume = volume;
        // beams and beamCenters have one entry each, paired by index. The centre given is the
        // window's position.
        day.beams = new[] { beam }; day.beamCenters = new[] { new Vector3(-1.6f, 1.2f, 0.3f) };
        day.lamps = new[] { lamp }; day.glass = new[] { glass }; day.lampFlames = new[] { flame };

        room.SetActive(true);
    }

    static Transform Node(string name, Transform parent, Vector3 pos)
    {
        var t = new GameObject(name).transform;
        // Passing false keeps the local values, so pos is relative to parent.
        t.SetParent(parent, false);
        t.localPosition = pos;
        return t;
    }

    /// <summary>Primitiva figlia di parent; senza collider se non deve reggere o essere presa.</summary>
    static GameObject Part(PrimitiveType type, string name, Transform parent, Vector3 pos, Vector3 scale, Material m, bool collider)
    {
        var g = GameObject.CreatePrimitive(type);
        // CreatePrimitive always adds a collider. DestroyImmediate removes it at once, whereas
        // Destroy would wait until the end of the frame.
        if (!collider) Object.DestroyImmediate(g.GetComponent<Collider>());
        g.name = name;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localScale = scale;
        // sharedMaterial assigns m itself without making a per-renderer copy, so parts built with
        // the same material (the tray's green, for example) share it.
        g.GetComponent<Renderer>().sharedMaterial = m;
        return g;
    }

    /// <summary>Tratto visibile del braccio dallo snodo al successivo, lungo il suo +y.</summary>
    static void Link(Transform j, float len, float d, Material m) =>
        Part(PrimitiveType.Cylinder, "segmento", j, Vector3.up * len / 2, new Vector3(d, len / 2, d), m, false);

    static Light Lamp(string name, Transform parent, Vector3 pos, LightType type, float intensity, Color color)
    {
        var l = Node(name, parent, pos).gameObject.AddComponent<Light>();
        l.type = type; l.intensity = intensity; l.color = color;
        // HDRP lights need this companion component next to each Light.
        l.gameObject.AddComponent<HDAdditionalLightData>();
        return l;
    }

    /// <summary>
    /// Each call creates a separate material, so equal colours from two calls are still two
    /// independent materials.
    /// </summary>
    static Material Mat(float r, float g, float b) => new Material(Shader.Find("HDRP/Lit")) { color = new Color(r, g, b) };
}
