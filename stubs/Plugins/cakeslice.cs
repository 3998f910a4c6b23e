// Stand-in for the cakeslice plug-in: the game only imports the namespace.
namespace cakeslice
{
	internal class Placeholder { }
}
