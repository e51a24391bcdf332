using Bridarix.Utils;

namespace EditBox
{
    public interface IAutoCorrectController
    {
        ExternalAutoCorrectOptions ExternalOptions { get; }
        int LookBack { get; }

        /**
			 * Finds the longest match from the right side of the string.
			 */
        StringPair LongestRightSideMatch(string source);

        /// <summary>
        /// Returns the same pair type as LongestRightSideMatch, so callers can handle both results
        /// alike.
        /// </summary>
        StringPair AlgorithmicAutoCorrect(string source);
    }

    public interface IAutoCorrectEnvironment
    {
        IAutoCorrectController IAutoCorrectController { get; }
    }
}
