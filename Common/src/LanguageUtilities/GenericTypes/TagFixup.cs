using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

/// \file tagfixup.cs 
/// \brief Tag Fixup.
/// 
/// - TokenToTag - Convert a token to a tag
/// - TagNode class - Structure used to store the tag tree within TagTree
/// - TagTree class - Store the tag tree
/// - TagFixup class - Fix up the tags

// we could figure all this out by viewing the data quickly, but lets do it in cs.
namespace Common.TagFixup
{
    /// <summary>Single node in a TagTree
    /// </summary>
    public class TagNode
    {
        /// <summary>initializes tag node data members
        /// </summary>
        /// <param name="strTag">tag</param>        
        /// <param name="nBegin">token begin index</param>
        /// <param name="nEnd">token end index</param>
        /// <param name="parent">current node parent</param>
        /// <remarks>New tag nodes are not done.</remarks>
        public TagNode(string strTag, int nBegin, int nEnd, TagNode parent)
        {
            Tag        = strTag;
            Parent     = parent;
            nTokBegin  = nBegin;
            nTokEnd    = nEnd;
            Children   = new List<TagNode>();
            fDone      = false;
        }

        /// <summary>This object is equal to strTag
        /// </summary>
        /// <param name="str">String</param>        
        public Boolean Equals(string str)
        {
            return (String.Equals(Tag, str, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>This object is equal to TagNode n
        /// </summary>
        /// <param name="n">TagNode</param>        
        public Boolean Equals(TagNode n)
        {
            return Equals(n.Tag);
        }

        /// <summary>Searches for strTag in children tags
        /// </summary>
        /// <param name="strTag">tag we are looking for</param>
        /// <returns>TagNode n if strTag is the child; null otherwise</returns>
        /// \pre  Equals(strTag) only if before first child in Children
        ///       No duplicate tags in children
        /// \post if !(Equals(strTag) || Children.Contains(strTag))
        ///         return null
        ///       if Children.Contains(strTag)
        ///         return that child
        public TagNode Walk(string strTag)
        {
            // Each tag may be placed only once among siblings; finding an already-done child with
            // the same name throws.
            foreach (TagNode node in Children)
            {
                if (node.Equals(strTag))
                {
                    if (node.fDone)
                    {
                        throw new Exception(String.Format("Duplicate tag {0}\n", strTag));
                    }
                    return node;
                }
            }

            return null;
        }

        /// <summary>Check if all children are done
        /// </summary>
        /// <returns>True if all children have their fDone set true; 
        /// False if a single child has its fDone set false</returns>
        /// \pre all children must be constructed
        /// \post  if (there exists at least one child with fDone set as false) then we return false
        ///        else all children have fDone set true and we return true
        public Boolean ChidrenDone()
        {
            // A node with no children counts as done.
            foreach (TagNode child in Children)
            {
                if (!child.fDone)
                {
                    return false;
                }
            }    

            return true;
        }

        /// <summary>Returns tags stored in parent nodes
        /// </summary>
        /// <returns>List of Parent nodes</returns>
        /// \pre   Parent pointer provided in the constructor
        /// \post  Return parent nodes with the node tag pushed on the end of the list
        public List<string> PathToRoot()
        {
            // Root is excluded, and the names run outermost first.
            if (Parent == null)
            {
                return new List<string>();
            }

            List<string>tmp = Parent.PathToRoot();
            tmp.Add(Tag);
            return tmp;
        }

        public string      Tag;      ///< Name of the tag
        public TagNode     Parent;   ///< Node of the parent tag
        public int         nTokBegin; ///< Index of token begin, start
        public int         nTokEnd;   ///< Index of token end
        public List<TagNode> Children; ///< List of children tags
        public Boolean     fDone;     ///< Mark done when processed
    };


    /// <summary>Stores the tag structure (a tree)       
    /// </summary>
    public class TagTree
    {
        /// <summary>Initialize tag tree data members
        /// </summary>
        public TagTree()
        {
            Root               = new TagNode(null, -1, -1, null);
            UnmatchedAtStart   = new List<String>();
            UnmatchedAtEnd     = new List<String>();
        }

        public TagNode        Root;             ///< Current tag node
        public List<string>   UnmatchedAtStart; ///< Unmatched tags at start
        public List<string>   UnmatchedAtEnd;   ///< Unmatched tags at end
    };


    /// <summary>Fix up why the tags instead of letting them wander
    /// </summary>
    public class TagFixup
    {
        // convert a token to a tag
        private static Boolean TokenToTag(string strTok, out string strTag, out Boolean fOpen, out Boolean fClose)
        {
            // check tag boundaries and min size
            if ((strTok.Length < 3) || (strTok[0] != '<') || (strTok[strTok.Length-1] != '>'))
            {
                strTag   = null;
                fOpen    = false;
                fClose   = false;
                return false;
            }

            // Tag names are lowercased, so all later matching and any synthesized tags use
            // lowercase. "</x1>" drops two leading characters and "<x1/>" drops two trailing ones.
            if ((strTok.Length >= 4) && (strTok[1] == '/'))
            {
                // </foo>
                strTag   = strTok.Substring(2, strTok.Length-3).ToLowerInvariant();
                fOpen    = false;
                fClose   = true;
            }
            else if ((strTok.Length >= 4) && (strTok[strTok.Length-2] == '/'))
            {
                // <foo/>
                strTag   = strTok.Substring(1, strTok.Length-3).ToLowerInvariant();
                fOpen    = true;
                fClose   = true;
            }
            else
            {
                // <foo>
                strTag   = strTok.Substring(1, strTok.Length-2).ToLowerInvariant();
                fOpen    = true;
                fClose   = false;
            }

            return true;
        }

        /// <summary>Builds the tag tree from the input tokens.
        /// </summary>
        /// <param name="strToks">input array of tokens</param>
        /// <returns>void</returns>
        /// \pre   tag tokens must be at least 3 characters long
        ///        and the first element is '<' and the last element is '>'
        /// \post  create a new tag node, if fOpen, push it on the parent's list
        ///        and set the parent to be this tag node if it is not being closed.
        ///        if we are not fOpen and the curr is Equal tag strTag, then we
        ///        record the end token index and move back to the parent.
        ///        Closing tags without an opening tag are recorded as unmatched at start,
        ///        tags left open are recorded as unmatched at end.
        public void ConstructTagTree(List<string> strToks)
        {
            // Builds the tree from the input tokens. A self-closing tag becomes a leaf without
            // moving curr, and its nTokEnd stays -1.
            TagNode curr = tree.Root;

            for (int i = 0; i < strToks.Count; i++)
            {
                string strTag;
                Boolean fOpen, fClose;

                if (!TokenToTag(strToks[i], out strTag, out fOpen, out fClose))
                {
                    continue;
                }

                if (fOpen)
                {
                    TagNode newNode = new TagNode(strTag, i, -1, curr);
                    curr.Children.Add(newNode);
                    if (!fClose)
                    {
                        curr = newNode;
                    }
                }
                else if (curr.Equals(strTag))
                {
                    curr.nTokEnd = i;
                    curr = curr.Parent;
                }
                else if (curr.Parent == null)
                {
                    // A close at top level with no open tag becomes a new node between Root and
                    // all existing children, so it wraps everything seen so far.
                    TagNode newParent = new TagNode(strTag, -1, i, curr);
                    newParent.Children = curr.Children;
                    foreach (TagNode child in newParent.Children)
                    {
                        child.Parent = newParent;
                    }
                    curr.Children = new List<TagNode>();
                    curr.Children.Add(newParent);
                    tree.UnmatchedAtStart.Add(strTag);
                }
                else
                {
                    // A close that matches neither the current tag nor a top-level unmatched case
                    // means crossed nesting, which is rejected.
                    throw new Exception(String.Format("TagFixup: Badly formed input at {0}", strToks[i]));
                }
            }

            // Reversed so the outermost unmatched close comes first. For "</a1></b2>" the tree is
            // Root > b2 > a1 and the list becomes [b2, a1], matching FixupTags' walk down from
            // Root.
            tree.UnmatchedAtStart.Reverse();
            // Tags still open are recorded innermost first, the order FixupTags checks while
            // climbing.
            while (curr.Parent != null)
            {
                tree.UnmatchedAtEnd.Add(curr.Tag);
                curr = curr.Parent;
            }
        }

        /// <summary>Handling the matched tags in the well-defined XML tag structure.
        /// </summary>
        /// <param name="curr">store the current known tag tree node</param>
        /// <param name="strTok">token we are currently processing</param>
        /// <param name="strTag">name of the Tag</param>
        /// <param name="fOpen">Tag is still open, not closed</param>
        /// <param name="fClose">Tag is closed</param>
        /// <returns>True if this was a well-formed tag; False otherwise</returns>
        /// Otherwise either tag is unexpected so let it wander
		/// If already done, abort operation => unmatched
		/// Pop the tag if this tag/tree isn't done and pop current tag token.
		private Boolean HandleWellformedTags(ref TagNode curr, string strTok, string strTag, Boolean fOpen, Boolean fClose)
		{
		    // A close for the current tag is accepted only once all its children are placed;
		    // otherwise false makes the caller defer it.
		    if ((!fOpen) && (curr.Equals(strTag)))
		    {
		        if (!curr.ChidrenDone())
		        {
		            return false;         // Unmatched tag
		        }

		        curr.fDone = true;
		        curr = curr.Parent;
		        strOutToks.Add(strTok);
		        return true;
		    }

		    TagNode newNode;

		    // Swap in needed tags -- if </p> come but we are inside of other tags, lets wait.
		    // Jump down the tree one level.
		    if ((!fOpen) && ((newNode = curr.Walk(strTag)) != null))
		    {
		        // A close for a child not yet opened in the output emits a synthesized open,
		        // descends, and records the tag in strSwapTags. A later open of that tag in the
		        // output then marks where it should close.
		        String missingTag = "<" + strTag + ">";
		        strOutToks.Add(missingTag);
		        curr = newNode;
		        strSwapTags.Add(strTag);
		        return true;
		    }

		    if (fOpen)
		    {
		        if ((newNode = curr.Walk(strTag)) != null)
		        {
		            if (fClose)            // <foo/> both open and close
		            {
		                newNode.fDone = true;
		            }
		            if (!fClose)
		            {
		                curr = newNode;    // The tag isn't closed, so move the current pointer over 
		            }

		            strOutToks.Add(strTok); // Add the opening tag
		            return true;
		        }
		    }

		    return false;
		}

        /// <summary>handle deferred tags which appear only in the output
		/// this must be altered not only for missing tags that are out of place in the output,
		/// but also so that non-matching tags will exit the algorithm gracefully
		/// </summary>
        /// <param name="curr">store the current known tag tree node</param>        
        /// <returns>True if we found a non-terminating tag; False otherwise</returns>        
        private Boolean HandleDeferred(ref TagNode curr)
        {
            // Retries every deferred token and restarts from the first after each success, because
            // curr has moved and earlier tokens may now fit. The loop ends because each success
            // removes one token.
            Boolean retVal = false;
            int i = 0;
            while (i < strDeferredToks.Count)
            {
                string strTag;
                Boolean fOpen, fClose;

                TokenToTag(strDeferredToks[i], out strTag, out fOpen, out fClose);                
                if (HandleWellformedTags(ref curr, strDeferredToks[i], strTag, fOpen, fClose))
                {
                    strDeferredToks.RemoveAt(i);
                    retVal = true;
                    i = 0;
                }
                else
                {
                    i++;
                }
            }
            return retVal;
        }		

        /// <summary>Fix up the tags written to strOutToks.
        /// </summary>
        /// <param name="strToks">input tags of type string</param>
        /// <returns>the strOutToks, that is copied to strToks but emptied here</returns>
        /// \pre   there must be the same number of unmatchedStart tags appearing in the TokenTree
        ///        if the start tag isn't there, an exception is thrown
        ///        unmatchedAtStart tags must be added in reversed order
        /// \post  if the tags aren't balanced in strToks, we throw an exception
        ///        we can't find a place to put a tag in the output if curr doesn't have a child called strTag.	        
        public List<string> FixupTags(List<string> strToks)
        {
            // Must run after ConstructTagTree on the same instance. The working lists are never
            // cleared, so one instance serves one string pair.
            TagNode curr = tree.Root;

            // Add starting tags
            foreach (string tag in tree.UnmatchedAtStart)
            {
                // Descends through the chain ConstructTagTree built for unmatched closes, so
                // output text starts inside the same tags as the input.
                curr = curr.Walk(tag);
            }

            // We already processed the strIn, we built the Tag Tree, now process strOut
            foreach (string strTok in strToks)
            {
                string strTag;
                Boolean fOpen, fClose;

                // tokToTag
                if (!TokenToTag(strTok, out strTag, out fOpen, out fClose))
                {
                    strOutToks.Add(strTok);
                    continue;
                }

                // Swap out done tags
                if ((fOpen) && (!fClose))
                {
                    // An open for a tag already opened by a swap is not emitted; its position
                    // instead becomes where the deferred close is placed.
                    int index;
                    if ((index = strSwapTags.IndexOf(strTag)) != -1)
                    {
                        strSwapTags.RemoveAt(index);
                        String strDone = "</" + strTag + ">";
                        strDeferredToks.Add(strDone);
                        if (!HandleDeferred(ref curr))
                        {
                           // Nowhere to put the tag, so stick some space instead
                           // <b>Reagan</b>s => 
                           // <b>Reagan</b><b> </b>s
                           strOutToks.Add(" ");
                        }
                        continue;
                    }
                }

                // Take care of the case where well defined tag structure.
                if (!HandleWellformedTags(ref curr, strTok, strTag, fOpen, fClose))
                {
                    // A tag that cannot be placed yet is kept lowercased for a later retry, with a
                    // space emitted in its place.
                    strDeferredToks.Add(strTok.ToLowerInvariant());
                    strOutToks.Add(" ");                
                }			
                else
                {
                    HandleDeferred(ref curr);
                }
            }
            HandleDeferred(ref curr);

            // If one of the tags doesn't match, throw an exception.
            if (strDeferredToks.Count != 0)
            {                 
                throw new Exception(String.Format("Failed to find a good place to put the tags {0}\n", String.Join(" ", strDeferredToks.ToArray())));
            }

            int i = 0;
            // Tags left open must match the input's unmatched-at-end tags innermost first; they
            // stay open in the output just as in the input.
            for (; (i < tree.UnmatchedAtEnd.Count && curr.Parent != null && curr.Equals(tree.UnmatchedAtEnd[i])); curr = curr.Parent, i++)
            {
                // Nothing to do; just move along since we matched
            }

            if (i != tree.UnmatchedAtEnd.Count)
            {
                throw new Exception(string.Format("Missing input tags {0}\n", String.Join(" ", tree.UnmatchedAtEnd.GetRange(i, tree.UnmatchedAtEnd.Count - i).ToArray())));
            }
            if (curr.Parent != null)
            {
                throw new Exception(String.Format("Unmatched tags {0}\n", String.Join(" ", curr.PathToRoot().ToArray())));
            }
            return strOutToks;
        }

        // helper function for Tag Fixup
        private static List<String> TokenizeAtTags(string str)
        {
            // Alternates text and tag tokens with no empty text tokens, so joining them gives back
            // str.
            List<String> toks = new List<String>();
            int index = 0;
            foreach (Match m in s_Tag.Matches(str))
            {
                if (index < m.Index)
                    toks.Add(str.Substring(index, m.Index - index));
                toks.Add(str.Substring(m.Index, m.Length));
                index = m.Index + m.Length;
            }
            if (index < str.Length)
                toks.Add(str.Substring(index, str.Length - index));

            return toks;
        }

        // Put the output string into the tag tree
        // figure out the tags in strIn and then add and remove them from strOut.
        // see ConstructTagTree and FixupTags to output tags using the strTag version.
        public static string FixupTags(string strIn, string strOut)
        {
            // Rearranges the tags in strOut so they nest as in strIn, keeping the text between
            // them. Throws when a tag cannot be placed or when tags are missing or unmatched.
            List<String> toksIn = TokenizeAtTags(strIn);
            List<String> toksOut = TokenizeAtTags(strOut);

            TagFixup tags = new TagFixup();
            tags.ConstructTagTree(toksIn);
            toksOut = tags.FixupTags(toksOut);
            return String.Join("", toksOut.ToArray());
        }
                
        TagTree      tree = new TagTree();    ///< Tag tree for output
        List<string> strSwapTags = new List<string>(); ///< Tags that have been swapped
        List<string> strDeferredToks = new List<string>(); ///< Tokens that have been defered
        List<string> strOutToks  = new List<string>(); ///< Output stuff
        /// <summary>
        /// Only tags made of one letter followed by digits are split out, such as &lt;b1&gt;,
        /// &lt;/g12&gt; or &lt;x3/&gt;; plain &lt;b&gt; stays inside text tokens.
        /// </summary>
        public static readonly Regex s_Tag = new Regex(@"(</?[a-zA-Z][0-9]+/?>)", RegexOptions.Compiled);
    }
}
