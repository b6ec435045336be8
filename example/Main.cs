// Avvio: la console del sostituto di Unity carica la stanza costruita da SceneBuilder.
public static class Start
{
    public static void Main() => UnityEngine.Player.Console(SceneBuilder.Build);
}
