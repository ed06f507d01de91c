// Stand-in for the game's machines (the host program): what the plug-in's reports read of an assembler,
// whether it runs and how much of each ingredient it holds (served[k] for the recipe's Items[k]).
public partial struct AssemblerComponent
{
    public bool replicating;
    public int[] served;
}
