/*
 * Holds an ordered list of component feature vectors and performs each vector operation by
 * applying it to the components position by position. Binary operations cast the other operand to
 * this type and require the same component count, so two vectors combine only when they have
 * matching components. Copy, Scale and AffineUpdate build new vectors, while the InPlace forms
 * change the existing components.
 */
namespace Common.MachineLearning
{
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A feature vector which consists of several component feature vector of different types.
/// </summary>
[Serializable]
public class MultiFeatureVector : FeatureVector
{
public MultiFeatureVector()
{
}

/// <summary>
/// Deep copy: each component is copied through its own Copy, so later changes to the result do not
/// reach this vector's components.
/// </summary>
public override FeatureVector Copy()
{
MultiFeatureVector fvc = new MultiFeatureVector();
foreach (FeatureVector f in m_lfv)
{
fvc.AddComponent(f.Copy());
}
return fvc;
}

public void AddComponent(FeatureVector f)
{
m_lfv.Add(f);
}

/// <summary>
/// Position i follows the order of the AddComponent calls.
/// </summary>
public FeatureVector this[int i]
{
get
{
return m_lfv[i];
}
set
{
m_lfv[i] = value;
}
}

public override FeatureVector Scale(double c)
{
MultiFeatureVector fvc = new MultiFeatureVector();
for (int i = 0; i < m_lfv.Count; i++)
{
fvc.AddComponent(m_lfv[i].Scale(c));
}
return fvc;
}

public override void ScaleInPlace(double c)
{
for (int i = 0; i < m_lfv.Count; i++)
{
m_lfv[i].ScaleInPlace(c);
}
}

/// <summary>
/// Builds dScalar1*this + dScalar2*fv one component at a time; fv must be a MultiFeatureVector or
/// the cast throws.
/// </summary>
public override FeatureVector AffineUpdate(double dScalar1, FeatureVector fv, double dScalar2)
{
MultiFeatureVector fvs = this;
MultiFeatureVector fvsRHS = (MultiFeatureVector)fv;

if (fvs.m_lfv.Count != fvsRHS.m_lfv.Count)
{
throw new Exception("Mismatched component count when adding MultiFeatureVectors");
}

MultiFeatureVector fvsAdd = new MultiFeatureVector();
for (int i = 0; i < fvs.m_lfv.Count; i++)
{
fvsAdd.AddComponent(fvs.m_lfv[i].AffineUpdate(dScalar1, fvsRHS.m_lfv[i], dScalar2));
}

return fvsAdd;
}

public override void AffineUpdateInPlace(double dScalar1, FeatureVector fv, double dScalar2)
{
MultiFeatureVector fvs = this;
MultiFeatureVector fvsRHS = (MultiFeatureVector)fv;

if (fvs.m_lfv.Count != fvsRHS.m_lfv.Count)
{
throw new Exception("Mismatched component count when adding MultiFeatureVectors");
}

for (int i = 0; i < fvs.m_lfv.Count; i++)
{
fvs.m_lfv[i].AffineUpdateInPlace(dScalar1, fvsRHS.m_lfv[i], dScalar2);
}

return;
}

/// <summary>
/// Sums the component dot products, e.g. component dots 2 and 3 give 5.
/// </summary>
public override double Dot(FeatureVector f)
{
MultiFeatureVector fvs1 = this;
MultiFeatureVector fvs2 = (MultiFeatureVector)f;

if (fvs1.m_lfv.Count != fvs2.m_lfv.Count)
{
throw new Exception("Mismatched component count when adding MultiFeatureVectors");
}

double dot = 0;
for (int i = 0; i < fvs1.m_lfv.Count; i++)
{
dot += fvs1.m_lfv[i].Dot(fvs2.m_lfv[i]);
}
return dot;
}

/// <summary>
/// Two components give "&lt;a,b&gt;", and an empty vector gives "&lt;&gt;".
/// </summary>
public override string ToString()
{
StringBuilder sb = new StringBuilder();
sb.Append('<');
bool fFirst = true;
foreach (FeatureVector fv in m_lfv)
{
if (fFirst)
{
fFirst = false;
}
else
{
sb.Append(',');
}
sb.Append(fv.ToString());
}
sb.Append('>');
return sb.ToString();
}

private List<FeatureVector> m_lfv = new List<FeatureVector>();
}
}
