using System.Collections.Generic;
using Common.IO;
using Common.Text;

namespace Common.MachineLearning
{
/// <summary>
/// A simple file format of labeled feature vectors.
/// </summary>
public class SimpleFileReader
{
/// <summary>
/// The events defined in a SimpleFileFormat file.
/// </summary>
/// <param name="sFile">The file name.</param>
/// <returns>An enumerable of events.</returns>
public static IEnumerable<IBinaryFeatureEvent> Events(string sFile) 
{
foreach (string strLine in FileEnum.GetLines(sFile))
{
SimpleEvent se = new SimpleEvent();
int tokens = 0;
foreach (string strToken in WhitespaceTokenize.Tokens(strLine))
{
// Token 0 is the target, token 1 is skipped, and every later token is a feature.
switch (tokens++)
{
case 0:
se.m_strTarget = strToken;
break;
case 1:
break;
default:
se.m_lsFeats.Add(strToken);
break;
}
}
// Every line yields an event, so a blank line gives one with a null target and no features.
yield return se;
}
}

private class SimpleEvent : IBinaryFeatureEvent
{
public string m_strTarget;

public IEnumerable<string> Features
{
get
{
return m_lsFeats;
}
}

public string Target
{
get
{
return m_strTarget;
}
}

public List<string> m_lsFeats = new List<string>();
}
}
}
