// Stand-in for the DG.Tweening plug-in: the game only imports the namespace.
namespace DG.Tweening
{
	internal class Placeholder { }
}
