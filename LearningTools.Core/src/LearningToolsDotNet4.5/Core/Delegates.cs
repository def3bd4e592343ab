/*
 * Declares UncompressAction, a parameterless delegate type whose invocation returns a string.
 */
namespace LearningTools
{
	public delegate string UncompressAction();
}
