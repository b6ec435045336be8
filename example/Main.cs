// Avvio: la console del sostituto di Unity carica la stanza costruita da SceneBuilder;
// con -autotest i frame corrono da soli finché la prova automatica esce.
public static class Start
{
    public static void Main(string[] args) => UnityEngine.Player.Console(SceneBuilder.Build, System.Array.IndexOf(args, "-autotest") >= 0);
}
