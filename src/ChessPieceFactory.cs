using UnityEngine;

/// <summary>
/// Modellini dei pezzi degli scacchi fatti di primitive, come le pedine della dama: base larga 18 mm
/// dentro la casa da 22, fusto dove stringe la pinza e una testa diversa per ogni pezzo; le altezze
/// crescono dal pedone al re.
/// </summary>
public static class ChessPieceFactory
{
    static readonly string[] NAMES = { "", "pedone", "cavallo", "alfiere", "torre", "donna", "re" };
    const float ROOT_H = 0.012f;            // come ChessGame.RootH: la radice sta 12 mm sopra la casa
    const float BASE = 0.018f;

    /// <summary>Altezza totale: 22 mm il pedone, 42 il re.</summary>
    static float Height(int type) => 0.018f + 0.004f * type;
    /// <summary>Larghezza del fusto, dove si chiudono le ganascette (18 mm sopra la casa).</summary>
    static float Body(int type) => type == 4 ? 0.014f : 0.012f;

    public static GameObject Create(int type, int color, Material m, Transform parent)
    {
        var go = BoardGame.PieceRoot(NAMES[type], parent, Vector3.one * BASE, Vector3.zero, Body(type));
        Rebuild(go, type, color, m);
        return go;
    }

    public static void Rebuild(GameObject go, int type, int color, Material m)
    {
        BoardGame.ClearVisual(go);
        var t = go.transform;
        // Come in DamaGame.RebuildPiece, le parti scendono di RootH così la base poggia sulla casa.
        float o = -ROOT_H, h = Height(type), w = Body(type);
        Vector3 up = Vector3.up;
        BoardGame.Cyl(t, o + 0.002f, BASE, 0.004f, m);                               // base
        BoardGame.Cyl(t, o + 0.004f + (h - 0.012f) / 2, w, h - 0.012f, m);           // fusto
        switch (type)
        {
            case 1: BoardGame.Part(PrimitiveType.Sphere, t, up * (o + h - 0.006f), Vector3.one * 0.012f, m); break;   // testa tonda
            case 2:   // muso verso +z, che ChessGame.Yaw gira verso l'avversario
                BoardGame.Part(PrimitiveType.Cube, t, new Vector3(0, o + h - 0.006f, 0.003f), new Vector3(0.009f, 0.01f, 0.016f), m, new Vector3(-25, 0, 0)); break;
            case 3:   // mitria con la punta
                BoardGame.Part(PrimitiveType.Sphere, t, up * (o + h - 0.0065f), new Vector3(0.011f, 0.013f, 0.011f), m);
                BoardGame.Part(PrimitiveType.Sphere, t, up * (o + h - 0.0015f), Vector3.one * 0.003f, m); break;
            case 4: BoardGame.Cyl(t, o + h - 0.004f, 0.016f, 0.008f, m); break;                                        // merlatura
            case 5:   // corona e perla
                BoardGame.Cyl(t, o + h - 0.006f, 0.015f, 0.004f, m);
                BoardGame.Part(PrimitiveType.Sphere, t, up * (o + h - 0.0025f), Vector3.one * 0.005f, m); break;
            case 6:   // corona e croce
                BoardGame.Cyl(t, o + h - 0.01f, 0.015f, 0.004f, m);
                BoardGame.Part(PrimitiveType.Cube, t, up * (o + h - 0.004f), new Vector3(0.003f, 0.008f, 0.003f), m);
                BoardGame.Part(PrimitiveType.Cube, t, up * (o + h - 0.0045f), new Vector3(0.008f, 0.0025f, 0.003f), m); break;
        }
        var bc = go.GetComponent<BoxCollider>();
        bc.size = new Vector3(BASE, h, BASE); bc.center = new Vector3(0, o + h / 2, 0);
        var g = go.GetComponent<Grabbable>();
        g.gripWidth = w;
        g.label = NAMES[type] + (color > 0 ? " bianc" : " ner") + (type == 4 || type == 5 ? "a" : "o");   // torre e donna sono femminili
        go.name = g.label; g.RefreshRenderers();
    }
}
