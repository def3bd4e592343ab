using System;
using System.Collections.Generic;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// A weighted grammar with preterminal, unary and binary productions, as the chart parsers read it.
    /// Weights are log probabilities.
    /// </summary>
    public interface IBinaryGrammar
    {
        /// <summary>Preterminal productions with terminal iChildTerminal as their child, at span [iLeft, iRight) of iToks.</summary>
        IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks);

        /// <summary>Unary productions with iChildLabel as their child.</summary>
        Production[] UnaryProductions(int iChildLabel);

        /// <summary>Binary productions with iLeftChildLabel as their left child, for span [iLeft, iRight) of iToks.</summary>
        Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks);

        /// <summary>The production of an id.</summary>
        Production GetProduction(int iProductionID);

        /// <summary>A production of the fitted symbol over the two children, for sentences the grammar can't cover.</summary>
        Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel);

        /// <summary>The root symbol.</summary>
        int TopSymbol { get; }

        /// <summary>One more than the largest nonterminal symbol.</summary>
        int MaxNonterm { get; }

        /// <summary>The symbol that joins pieces of a sentence the grammar can't cover.</summary>
        int FittedSymbol { get; }

        /// <summary>The weight of a fitted production.</summary>
        double FittedWeight { get; }

        /// <summary>The vocabulary of symbols and terminals.</summary>
        IVocab Vocab { get; }
    }
}
