// Stand-in for the Lean.Touch plug-in: the game only imports the namespace.
namespace Lean.Touch
{
	internal class Placeholder { }
}
