// Stand-in for the game's executable (the host program): DSPGAME.exe only hands over to the host part of the game
// stand-in (Hote, in Assembly-CSharp), where the loader's part, the menu and the frame loop live.
static class Jeu
{
    static int Main(string[] args) { return Hote.Main(args); }
}
