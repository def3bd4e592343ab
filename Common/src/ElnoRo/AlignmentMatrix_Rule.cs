/*
 * Holds a word alignment as a boolean grid. Rows are source positions and columns are target
 * positions, as IsSrcAligned and IsTarAligned read them. Links are filled from one of two text
 * formats: FillMatrix takes "(s,s:t,t);…" with 1-based indices, and FillMatrix_Aligntable takes
 * "i-j" pairs with 0-based indices. The grid can then be queried, printed, or turned back into
 * "i-j" strings. The GetAlignStr_Src overloads emit links for a span of source rows. Three of them
 * renumber the links relative to that span, and two of those also collapse one or two inner
 * PhrasePair spans into a single position each.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ElnoRo
{
    /// <summary>
    /// This class is designed for manipulating one alignment matrix for phrases and rules
    /// </summary>
    class AlignmentMatrixInRule
    {
        /// <summary>
        /// rowNum and colNum are fixed by the constructor and must match the matrix size, since
        /// every loop below uses them as bounds.
        /// </summary>
        public int rowNum;
        public int colNum;
        public bool[,] matrix;

        public AlignmentMatrixInRule(int r, int c)
        {
            rowNum = r;
            colNum = c;
            // A new bool array starts all false, so a cell is true only after one of the Fill
            // methods sets it.
            matrix = new bool[r, c];
        }


        /// <summary>
        /// Each ';'-separated item must be "(sources:targets)" with comma-separated 1-based
        /// indices, and every source-target pair in an item is linked. For example, "(1,2:3)" sets
        /// cells [0,2] and [1,2]. An item missing either parenthesis or the colon is reported and
        /// skipped.
        /// </summary>
        public void FillMatrix(string alignmentString)
        {
            string[] alignPairs = alignmentString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries); //分解每一个链接
            string temp="";

            foreach (string singlePair in alignPairs)
            {
                temp = singlePair.Trim();
                if (temp.StartsWith("("))
                    temp=temp.Remove(0, 1);
                else
                {
                    Console.WriteLine("Format error!");
                    continue;
                }
                if (temp.EndsWith(")"))
                    temp=temp.Remove(temp.Length - 1, 1);
                else
                {
                    Console.WriteLine("Format error!");
                    continue;
                }

                int position = temp.IndexOf(":");
                if (position == -1)
                {
                    Console.WriteLine("Format error!");
                    continue;
                }
                
                // The item is split at its first colon, into sources on the left and targets on
                // the right.
                string[] sourcePart=temp.Substring(0,position).Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
                string[] targetPart=temp.Substring(position+1).Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
                int[] indexArraySrc=new int[sourcePart.Length];
                int[] indexArrayTar = new int[targetPart.Length];

                for (int i = 0; i < indexArraySrc.Length; i++)
                {
                    try
                    {
                        indexArraySrc[i] = int.Parse(sourcePart[i]);
                    }
                    catch
                    { }
                }
                for (int j = 0; j < indexArrayTar.Length; j++)
                {
                    try
                    {
                        indexArrayTar[j] = int.Parse(targetPart[j]);
                    }
                    catch
                    { }
                }

                for (int m = 0; m < indexArraySrc.Length; m++)
                {
                    for (int n = 0; n < indexArrayTar.Length; n++)
                    {
                        // Subtracting 1 turns the 1-based indices of this format into 0-based
                        // array positions.
                        matrix[indexArraySrc[m] - 1, indexArrayTar[n] - 1] = true;
                    }
                }             
            }
        }



        /// <summary>
        /// Tokens are separated by spaces and read as 0-based "row-col" pairs split at the first
        /// '-'. For example, "0-1 2-2" sets [0,1] and [2,2]. A token without '-' or with a
        /// non-integer side is printed and skipped. Indices outside rowNum or colNum throw on the
        /// array access.
        /// </summary>
        public void FillMatrix_Aligntable(string alignmentString)
        {
            int indexRow = -1, indexCol = -1;
            string part1 = "", part2 = "";

            string[] alignments = alignmentString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string eachAlign in alignments)
            {
                string temp = eachAlign.Trim();
                int positionLine = temp.IndexOf("-");
                if (positionLine == -1)
                {
                    Console.WriteLine("Format error in \"" + eachAlign + "\"!");
                    continue;
                }
                else
                {
                    part1 = temp.Substring(0, positionLine);
                    part2 = temp.Substring(positionLine + 1);
                    try
                    {
                        indexRow = int.Parse(part1);
                    }
                    catch
                    {
                        Console.WriteLine("Format error in \"" + eachAlign + "\"!");
                        continue;
                    }
                    try
                    {
                        indexCol = int.Parse(part2);
                    }
                    catch
                    {
                        Console.WriteLine("Format error in \"" + eachAlign + "\"!");
                        continue;
                    }
                    matrix[indexRow, indexCol] = true;
                }
            }
        }




        /// <summary>
        /// True when the source row has at least one link to any target column.
        /// </summary>
        public bool IsSrcAligned(int index)
        {
            for (int j = 0; j < colNum; j++)
            {
                if(matrix[index,j])
                    return true;
            }
            return false;    
        }

        
        /// <summary>
        /// True when the target column has at least one link from any source row.
        /// </summary>
        public bool IsTarAligned(int index)
        {
            for (int i = 0; i < rowNum; i++)
            {
                if (matrix[i, index])
                    return true;
            }
            return false;  
        }


        public void PrintMatrix()
        {
            for (int i = 0; i < rowNum; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                        Console.Write("1 ");
                    else
                        Console.Write("0 ");
                }
                Console.WriteLine();
            }
        }



        /// <summary>
        /// Scans rows srcStartIndex through srcEndIndex inclusive across all columns and writes
        /// absolute indices. For example, links [2,0] and [3,4] give "2-0 3-4". The string is empty
        /// when no link is found.
        /// </summary>
        public string GetAlignStr_Src(int srcStartIndex, int srcEndIndex)
        {
            StringBuilder sBuilder = new StringBuilder();
            for (int i = srcStartIndex; i <= srcEndIndex; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        sBuilder.Append(' ');
                        sBuilder.Append(i.ToString());
                        sBuilder.Append('-');
                        sBuilder.Append(j.ToString());
                    }
                }
            }
            // Each pair is appended with a leading space, so removing the first character leaves
            // single spaces between pairs.
            if (sBuilder.Length > 0)
                sBuilder.Remove(0, 1);
            return sBuilder.ToString();
        }

        // output source alignment.
        public string GetAlignStr_Src(int srcStartIndex, int srcEndIndex, int tarStartIndex)
        {
            // Source indices are made relative to srcStartIndex and target indices to
            // tarStartIndex. For example, with starts 2 and 3, cell [3,5] gives "1-2". Every
            // column is still scanned, so links outside the target span yield negative or
            // out-of-span offsets.
            StringBuilder sBuilder = new StringBuilder();
            for (int i = srcStartIndex; i <= srcEndIndex; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        sBuilder.Append(" ");
                        sBuilder.Append((i - srcStartIndex).ToString());
                        sBuilder.Append("-");
                        sBuilder.Append((j - tarStartIndex).ToString());
                        
                    }
                }
            }
            if (sBuilder.Length > 0)
                sBuilder.Remove(0, 1);
            return sBuilder.ToString();
        }
        
       
        // For hierarchical PP pair, use two PPs to get source alignment.
        public string GetAlignStr_Src(PhrasePair pp1,PhrasePair pp2)
        {
            // pp1 is the outer span and pp2 an inner span that becomes one placeholder position.
            // Rows inside pp2 are skipped, rows after pp2.sei shift down by pp2sl - 1, and columns
            // after pp2.tei shift left by pp2tl - 1. For example, with pp1 0..4/0..4 and pp2
            // 1..2/2..3, cell [0,4] gives "0-3", the placeholder gives "1-2" and cell [3,0] gives
            // "2-0".
            StringBuilder sBuilder = new StringBuilder();
            
            int newSrcIndex = 0, newTarIndex = 0;
            int pp2sl = pp2.sei - pp2.ssi + 1, pp2tl = pp2.tei - pp2.tsi + 1;

            for (int i = pp1.ssi; i < pp2.ssi; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        newTarIndex = j - pp1.tsi;
                        newSrcIndex = i - pp1.ssi;
                        if (j > pp2.tei)
                            newTarIndex -= pp2tl - 1;
                        sBuilder.Append(" ");
                        sBuilder.Append(newSrcIndex.ToString());
                        sBuilder.Append("-");
                        sBuilder.Append(newTarIndex.ToString());
                    }
                }
            }
            
            // The placeholder link for pp2 is always added, so this overload never returns an
            // empty string.
            sBuilder.Append(" ");
            sBuilder.Append((pp2.ssi - pp1.ssi).ToString());
            sBuilder.Append("-");
            sBuilder.Append((pp2.tsi - pp1.tsi).ToString());
            
            for (int i = pp2.sei + 1; i <= pp1.sei; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        newTarIndex = j - pp1.tsi;
                        newSrcIndex = i - pp1.ssi - pp2sl + 1;
                        if (j > pp2.tei)
                            newTarIndex -= pp2tl - 1;
                        sBuilder.Append(" ");
                        sBuilder.Append(newSrcIndex.ToString());
                        sBuilder.Append("-");
                        sBuilder.Append(newTarIndex.ToString());
                    }
                }
            }
            if (sBuilder.Length > 0)
                sBuilder.Remove(0, 1);
            return sBuilder.ToString();
        }



        // For hierarchical PP pair, use three PPs to get source alignment.
        public string GetAlignStr_Src(PhrasePair pp1,PhrasePair pp2, PhrasePair pp3)
        {
            // Same scheme as the two-span overload, with pp2 expected to come before pp3 among the
            // source rows. Rows before pp3 shift by pp2sl - 1, rows after it by pp2sl + pp3sl - 2,
            // and any column past pp2.tei or pp3.tei shifts left by that span's length minus one.
            // For example, take pp1 0..5/0..5, pp2 1..2/3..4 and pp3 4..4/0..1. The placeholders
            // are "1-2" for pp2 and "3-0" for pp3, showing the swapped target order, and cell
            // [5,5] becomes "4-3".
            StringBuilder sBuilder = new StringBuilder();
            
            int newSrcIndex = 0, newTarIndex = 0;

            int pp2sl = pp2.sei - pp2.ssi + 1, pp2tl = pp2.tei - pp2.tsi + 1;
            int pp3sl = pp3.sei - pp3.ssi + 1, pp3tl = pp3.tei - pp3.tsi + 1;

            //remove the PPs
            for (int i = pp1.ssi; i < pp2.ssi; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        newTarIndex = j - pp1.tsi;
                        newSrcIndex = i - pp1.ssi;

                        if (j > pp2.tei)
                            newTarIndex -= pp2tl - 1;
                        if (j > pp3.tei)
                            newTarIndex -= pp3tl - 1;

                        sBuilder.Append(" ");
                        sBuilder.Append(newSrcIndex.ToString());
                        sBuilder.Append("-");
                        sBuilder.Append(newTarIndex.ToString());
                    }
                }
            }
            
            // The pp2 placeholder's target moves left only when pp3 lies wholly before it on the
            // target side.
            newTarIndex = pp2.tsi - pp1.tsi;
            newSrcIndex = pp2.ssi - pp1.ssi;
            if (pp2.tsi > pp3.tei)
                newTarIndex -= pp3tl - 1;
            
            sBuilder.Append(" ");
            sBuilder.Append(newSrcIndex.ToString());
            sBuilder.Append("-");
            sBuilder.Append(newTarIndex.ToString());
            
            for (int i = pp2.sei + 1; i < pp3.ssi; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        newTarIndex = j - pp1.tsi;
                        newSrcIndex = i - pp1.ssi - pp2sl + 1;

                        if (j > pp2.tei)
                            newTarIndex -= pp2tl - 1;
                        if (j > pp3.tei)
                            newTarIndex -= pp3tl - 1;

                        sBuilder.Append(" ");
                        sBuilder.Append(newSrcIndex.ToString());
                        sBuilder.Append("-");
                        sBuilder.Append(newTarIndex.ToString());
                    }
                }
            }

            // The pp3 placeholder always shifts its source past the collapsed pp2, but shifts its
            // target only when pp3 starts after pp2 ends on the target side.
            newTarIndex = pp3.tsi - pp1.tsi;
            newSrcIndex = pp3.ssi - pp1.ssi - pp2sl + 1;
            if (pp3.tsi > pp2.tei)
                newTarIndex -= pp2tl - 1;

            sBuilder.Append(" ");
            sBuilder.Append(newSrcIndex.ToString());
            sBuilder.Append("-");
            sBuilder.Append(newTarIndex.ToString());

            for (int i = pp3.sei + 1; i <= pp1.sei; i++)
            {
                for (int j = 0; j < colNum; j++)
                {
                    if (matrix[i, j])
                    {
                        newTarIndex = j - pp1.tsi;
                        // The +2 adds back one position for each of the two collapsed spans, which
                        // each still occupy one slot.
                        newSrcIndex = i - pp1.ssi - pp2sl - pp3sl + 2;


                        if (j > pp2.tei)
                            newTarIndex -= pp2tl - 1;
                        if (j > pp3.tei)
                            newTarIndex -= pp3tl - 1;

                        sBuilder.Append(" ");
                        sBuilder.Append(newSrcIndex.ToString());
                        sBuilder.Append("-");
                        sBuilder.Append(newTarIndex.ToString());
                    }
                }
            }
            if (sBuilder.Length > 0)
                sBuilder.Remove(0, 1);
            return sBuilder.ToString();
        }
    }
}
