// Stand-in for the SimpleJSON plug-in: the game only imports the namespace.
namespace SimpleJSON
{
	internal class Placeholder { }
}
