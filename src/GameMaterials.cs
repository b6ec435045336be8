/*
 * Materials passed to the games' piece-building methods.
 */
using UnityEngine;

[System.Serializable]
public class GameMaterials
{
    public Material white, black, xMat, oMat, gold, lightSq, darkSq, frame, trisCell, trisLine, text;
}
