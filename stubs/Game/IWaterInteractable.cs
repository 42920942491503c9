// Stand-in for the game's IWaterInteractable: marks what the water acts on (characters); no member is used here.
public interface IWaterInteractable
{
}
