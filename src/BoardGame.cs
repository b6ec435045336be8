/*
 * Defines what each table game provides: legal moves, applying a move, the result, an opponent
 * move chosen by level and seed, move notation, and the board operations the arm performs for a
 * move. Squares are numbered row by row, which is how SqName reads them. CellsAfter previews a
 * move on a clone, so the live game is left unchanged. The static helpers build grabbable piece
 * roots and their visible primitive parts, which subclasses use when creating and rebuilding
 * pieces.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Mossa: casa di partenza, casa di arrivo e un dato libero.</summary>
public class GMove { public int from = -1, to = -1; public object data; }

/// <summary>Operazioni di tabellone che il braccio compone per muovere i pezzi.</summary>
public enum OpKind { Move, Remove, Place, Promote }
public struct Op
{
    /// <summary>
    /// What a and b hold depends on kind. Move has from and to. Remove has the square in a. Place
    /// has the colour and the target square. Promote has the square and the new piece code.
    /// </summary>
    public OpKind kind; public int a, b;
    public static Op Move(int f, int t) => new Op { kind = OpKind.Move, a = f, b = t };
    public static Op Remove(int s) => new Op { kind = OpKind.Remove, a = s };
    public static Op Place(int color, int t) => new Op { kind = OpKind.Place, a = color, b = t };
    public static Op Promote(int s, int code) => new Op { kind = OpKind.Promote, a = s, b = code };
}

/// <summary>Gioco di tavolo: regole, avversario e notazione.</summary>
public abstract class BoardGame
{
    public abstract string Title { get; }
    public abstract int N { get; }
    public abstract float Cell { get; }
    public abstract int Side { get; }
    public abstract int[] Cells();
    public abstract List<GMove> Legal();
    public abstract void Make(GMove m);
    public abstract BoardGame Clone();
    public abstract GMove Best(int level, int seed);
    public abstract string Notation(GMove m);
    public abstract List<Op> Ops(GMove m);
    public abstract int Result();          // 0 prosegue, 1/-1 il colore che vince, 2 patta
    public abstract string SideName(int side);
    public abstract bool DarkSquare(int s);
    /// <summary>caselle dello stato successivo alla mossa m</summary>
    public int[] CellsAfter(GMove m) { var g = Clone(); g.Make(m); return g.Cells(); }
    /// <summary>lettera di un codice pezzo per la notazione</summary>
    public abstract string Letter(int code);
    public abstract GameObject CreatePiece(int code, Transform parent, GameMaterials mats);
    public abstract void RebuildPiece(GameObject go, int code, GameMaterials mats);
    /// <summary>
    /// Unless a game overrides it, every side has an empty reserve.
    /// </summary>
    public virtual int Reserve(int side) => 0;

    public virtual List<int> CapturedSquares(GMove m) => new List<int>();

    /// <summary>
    /// By default no observed promotion is accepted.
    /// </summary>
    public virtual bool PromoOk(GMove m, int sq, int expected, int observed) => false;
    /// <summary>casa da segnalare (-1 niente) e spiegazione.</summary>
    public virtual int AlertSquare() => -1;
    public virtual string Alert() => "";
    /// <summary>"" = niente da dire.</summary>
    public virtual string InvalidHint() => "";

    /// <summary>
    /// A value of 2 gives the draw text. Any other value is passed to SideName as a side, for
    /// example 1 or -1 from Result.
    /// </summary>
    public virtual string ResultText(int r) =>
        r == 2 ? "Patta." : $"Ha vinto il {SideName(r)}.";

    public virtual float RootH(int code) => 0.012f;
    public virtual float Yaw(int code) => 0f;

    /// <summary>
    /// The file letter comes from s % n and the rank from s / n + 1. With n = 8 and s = 10 this
    /// gives "c2".
    /// </summary>
    public static string SqName(int s, int n) => $"{"abcdefgh"[s % n]}{s / n + 1}";

    /// <summary>Radice di un pezzo afferrabile: collider, corpo cinematico e presa.</summary>
    public static GameObject PieceRoot(string name, Transform parent, Vector3 colSize, Vector3 colCenter, float gripWidth)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        var box = root.AddComponent<BoxCollider>();
        box.size = colSize;
        box.center = colCenter;
        var rb = root.AddComponent<Rigidbody>();
        rb.mass = 0.01f;
        // A kinematic body is not moved by physics, so the piece stays where the code places it.
        rb.isKinematic = true;
        var grab = root.AddComponent<Grabbable>();
        grab.label = name;
        grab.gripWidth = gripWidth;
        return root;
    }

    /// <summary>Toglie le parti visibili di un pezzo.</summary>
    public static void ClearVisual(GameObject go)
    {
        // The loop runs from the last child down, because DestroyImmediate removes each child at
        // once and that shifts the indices of the ones after it.
        for (int i = go.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
    }

    public static void Part(PrimitiveType pt, Transform p, Vector3 c, Vector3 s, Material m, Vector3 rot = default)
    {
        var o = GameObject.CreatePrimitive(pt);
        // The primitive's collider is removed, so the box collider on the root is the only one the
        // piece has.
        Object.DestroyImmediate(o.GetComponent<Collider>());
        o.transform.SetParent(p, false);
        o.transform.localPosition = c;
        o.transform.localRotation = Quaternion.Euler(rot);
        o.transform.localScale = s;
        o.GetComponent<Renderer>().sharedMaterial = m;
    }

    /// <summary>
    /// Unity's cylinder primitive is one unit wide and two units tall. So d becomes the diameter
    /// and h / 2 gives a height of h: for h = 0.02 the y scale is 0.01.
    /// </summary>
    public static void Cyl(Transform p, float y, float d, float h, Material m)
        => Part(PrimitiveType.Cylinder, p, new Vector3(0, y, 0), new Vector3(d, h / 2, d), m);
}
