/*
 * Stores a sparse vector as a singly linked list of index/value nodes, kept in ascending index
 * order with at most one node per index. String names map to indices through the vocabulary, which
 * also gives the dimension. The integer indexer's setter inserts each node at its sorted position,
 * and AffineUpdateInPlace and Dot walk two such lists in step like a merge, which relies on that
 * ordering. Copy clones the node chain, and Scale and AffineUpdate run their in-place forms on
 * such a copy.
 */
namespace Common.MachineLearning
{
using System;
using Common.Numeric;
using Common.Text;

/// <summary>
/// A sparse feature vector where feature weights are known by a string name (from a vocabulary).
/// </summary>
public class NamedSparseFeatureVector : FeatureVector
{
protected IVocab m_vocab;

protected class Feat
{
public int Index;

public double Value;

public Feat Next;

public Feat(int index, double value)
{
Index = index;
Value = value;
Next = null;
}

public Feat(Feat i)
{
Index = i.Index;
Value = i.Value;
Next = null;
}

/// <summary>
/// Copies the chain node by node, linking each new node after the previous one; a null head gives
/// null.
/// </summary>
public static Feat DeepCopy(Feat i)
{
Feat iCopy = null;
Feat last = null;
Feat curr = i;
while (curr != null)
{
Feat next = new Feat(curr);
if (last != null)
{
last.Next = next;
}
else
{
iCopy = next;
}
curr = curr.Next;
last = next;
}
return iCopy;
}
}
protected Feat m_featFirst;

public NamedSparseFeatureVector(IVocab iv)
{
m_vocab = iv;
m_featFirst = null;
}

/// <summary>
/// Only the nonzero dense entries become nodes, and they are inserted through the indexer in
/// increasing index order.
/// </summary>
public NamedSparseFeatureVector(IVocab iv, DenseFeatureVector dfv)
{
m_vocab = iv;
for (int i = 0; i < dfv.Dimensions; i++)
{
double v = dfv[i];
if (v != 0)
{
this[i] = v;
}
}
}

public DenseFeatureVector ToDenseFeatureVector()
{
DenseFeatureVector dfv = new DenseFeatureVector(this.Dimension);
for (Feat f = m_featFirst; f != null; f = f.Next)
{
dfv[f.Index] = f.Value;
}
return dfv;
}

public int Dimension
{
get
{
return m_vocab.VocabSize;
}
}

public double this[string s]
{
get
{
return this[m_vocab[s]];
}
set
{
this[m_vocab[s]] = value;
}
}

public double this[int index]
{
get
{
// Because the list is sorted, the loop stops once indices pass the requested one; a missing index
// reads as 0.
for (Feat f = m_featFirst; f != null && f.Index <= index; f = f.Next)
{
if (f.Index == index)
{
return f.Value;
}
}
return 0;
}
// Walks to the first node with a larger index, then updates a matching node in place or inserts a
// new one between fLast and f. Setting 0 keeps or adds a node rather than removing one.
set
{
Feat fLast = null;
Feat f = m_featFirst;
while (f != null && f.Index <= index)
{
if (f.Index == index)
{
f.Value = value;
return;
}
fLast = f;
f = f.Next;
}
Feat fNew = new Feat(index, value);
fNew.Next = f;
if (fLast == null)
{
m_featFirst = fNew;
}
else
{
fLast.Next = fNew;
}
return;
}
}

public override FeatureVector Copy()
{
return new NamedSparseFeatureVector(m_vocab) { m_featFirst = NamedSparseFeatureVector.Feat.DeepCopy(m_featFirst) };
}

public override FeatureVector Scale(double c)
{
FeatureVector fv = this.Copy();
fv.ScaleInPlace(c);
return fv;
}

public override void ScaleInPlace(double c)
{
for (Feat f = m_featFirst; f != null; f = f.Next)
{
f.Value *= c;
}
}

public override FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2)
{
FeatureVector fvs = this.Copy();
fvs.AffineUpdateInPlace(dScalar1, fv, dScalar2);
return fvs;
}

/// <summary>
/// Merges the two sorted lists so that this becomes dScalar1*this + dScalar2*fv. Indices found only
/// here are scaled, indices found only in fv get new nodes, and shared indices are combined.
/// Example: {1:2, 4:3} with {2:5, 4:1}, dScalar1 2 and dScalar2 10 gives {1:4, 2:50, 4:16}.
/// </summary>
public override void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2)
{
NamedSparseFeatureVector sfv = (NamedSparseFeatureVector)fv;
Feat last = null;
Feat f1 = m_featFirst;
Feat f2 = sfv.m_featFirst;

while (f1 != null && f2 != null)
{
if (f1.Index < f2.Index)
{
f1.Value *= dScalar1;
last = f1;
f1 = f1.Next;
}
else if (f2.Index < f1.Index)
{
Feat fNew = new Feat(f2);
fNew.Value *= dScalar2;
fNew.Next = f1;
if (last == null)
{
m_featFirst = fNew;
}
else
{
last.Next = fNew;
}
last = fNew;
f2 = f2.Next;
}
else
{
f1.Value = f1.Value * dScalar1 + f2.Value * dScalar2;
last = f1;
f1 = f1.Next;
f2 = f2.Next;
}
}
// A tail left in this list has no partner in fv, so it is only scaled.
while (f1 != null)
{
f1.Value *= dScalar1;
f1 = f1.Next;
}
// A tail left in fv is copied, scaled and appended after last.
while (f2 != null)
{
Feat fNew = new Feat(f2);
fNew.Value *= dScalar2;
if (last == null)
{
m_featFirst = fNew;
}
else
{
last.Next = fNew;
}
last = fNew;
f2 = f2.Next;
}
}

/// <summary>
/// Only indices present in both lists contribute; otherwise the list with the smaller index
/// advances.
/// </summary>
public override double Dot(FeatureVector y)
{
NamedSparseFeatureVector sfv = (NamedSparseFeatureVector)y;
Feat f1 = m_featFirst;
Feat f2 = sfv.m_featFirst;
double dot = 0;

while (f1 != null && f2 != null)
{
if (f1.Index < f2.Index)
{
f1 = f1.Next;
}
else if (f2.Index < f1.Index)
{
f2 = f2.Next;
}
else
{
dot += f1.Value * f2.Value;
f1 = f1.Next;
f2 = f2.Next;
}
}
return dot;
}
}
}
