// Stand-in for the Tapticater plug-in: the game only imports the namespace.
namespace Tapticater
{
	internal class Placeholder { }
}
