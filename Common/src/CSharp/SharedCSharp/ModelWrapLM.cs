/*
 * Wraps a native n-gram language-model library through P/Invoke, loading a model from a local file
 * or from a remote server and scoring n-grams against it. The constructor reads the model's token
 * list from the native side into an LM lexicon and builds a VocabMapper from the client vocab to
 * that lexicon. Every scoring call (strings or client IDs) is translated into LM IDs before being
 * passed to the native model. Lexicons are cached in a static dictionary keyed by lowercased model
 * file name or token-map path, so instances loading the same model share one locked vocab.
 * Single-n-gram calls return a probability, while bulk calls flatten many n-grams into one array
 * plus offsets and turn the returned probabilities into natural logs in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Common.Text;
using Common.Utils;

namespace Common.LanguageModeling
{
  /// <summary>
  /// ModelWrap language model. Makes use of the model wrap dll; its lexical interface is the LM lexicon, i.e. it is integer tied.
  /// Tokens of the client vocabulary are mapped onto the LM lexicon through a VocabMapper.
  /// </summary>
  public class ModelWrapLM : ILanguageModel, IDisposable
  {
    /// <summary>
    /// Static, so it is shared by every instance; BeginBoundaryMarker and BeginBoundaryMarkerID
    /// always read this value.
    /// </summary>
    public static string BeginSentMarker = "<s>";
    private LMTokenType m_tokenType;
    /// <summary>
    /// Set only by the loading constructor to record whether the model came from a local file.
    /// </summary>
    private bool m_fLocal;
    private VocabMapper m_vocabMapper;
    /// <summary>
    /// N-gram order given at construction; the simple longest-context path caps its answer at this
    /// value minus one.
    /// </summary>
    protected int m_iOrder;
    /// <summary>
    /// Native model index returned by the load call and passed to every scoring, penalty and unload
    /// call; the constructor rejects a value of zero.
    /// </summary>
    private int m_iLMIndex;
    /// <summary>
    /// Filled only by a remote load; local loads leave it at zero.
    /// </summary>
    private int m_iModelHandle;
    /// <summary>
    /// Lowercased file name for local loads, used in error messages; it stays null for remote
    /// loads.
    /// </summary>
    private string m_ModelName;
    /// <summary>
    /// Client vocab at first; the LMTokenType setter can replace it with the LM lexicon.
    /// </summary>
    protected IVocab m_vocab;
    private string m_EndBoundaryMarker;
    #region ILanguageModel Members

    /// <summary>
    /// Auto-property not connected to ContextId below, which is backed by m_ContextId.
    /// </summary>
    public string m_contextId { get; set; }

    public LMTokenType LMTokenType
    {
      get { return m_tokenType; }
      // For any type other than None or TargetPos, once a lexicon exists, the client vocab becomes
      // the LM lexicon and the mapper becomes an identity mapping, so client IDs then pass
      // straight through as LM IDs. Without a lexicon only the value is stored.
      set
      {
        m_tokenType = value;
        if ((m_tokenType != LMTokenType.None) && (m_tokenType != LMTokenType.TargetPos))
        {
          if (LMLexicon != null)
          {
            m_vocab = LMLexicon;
            m_vocabMapper.SetIdenticalMapping(LMLexicon);
          }
        }
      }
    }

    /// <summary>
    /// Context string passed to the model wrap along with bulk scoring requests.
    /// </summary>
    public string ContextId
    {
      get { return m_ContextId; }
      set { m_ContextId = value; }
    }

    /// <summary>
    /// Default context string that the integer bulkLoad passes to ScoreNgramIdsBulk2.
    /// </summary>
    private string m_ContextId = "ModelWrapLm_CId";
    #endregion

    #region DLL Imports
    /// <summary>
    /// Integer results of these imports are status codes, and the callers treat any non-zero value
    /// as failure.
    /// </summary>
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int LoadLocalLanguageModel(string sFile, double dDiscount, out int index);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int LoadRemoteLanguageModel(string pwzModel, string pwzServerPort, string pwzTokenMapPath, double dDiscount, int iNGramOrder, out int iModelHandle, out int index);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern bool UnloadLanguageModel(int nModel);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int ScoreNgramIds(int iModel, int[] rgi, int iLen, out double prob);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int ScoreNgramIdsBulk(int iModel, int[] ngram_flat_array, int flat_array_size, int[] ngram_offset_array, int offset_array_size, double[] probs, int probs_size);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int ScoreNgramIdsBulk2(int iModel, int[] ngram_flat_array, int flat_array_size, int[] ngram_offset_array, int offset_array_size, double[] probs, int probs_size,string wszContextId);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int GetLMTokens(int iModel, out int count, out IntPtr pvStr);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern bool ReleaseLMTokens(int iModel, IntPtr pvStr);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int LongestKnownContextSuffixIds(int iModel, int[] rgi, int iLen);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int GetOOVPenalty(int iModel, out double penalty);
    [DllImport("ModelWrap.dll", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int SetOOVPenalty(int iModel, double penalty);
    [DllImport("ModelWrap.dll", EntryPoint = "ArpaVQToMMPH", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int _ArpaVQToMMPH(string arpa, string cw, string output);
    [DllImport("ModelWrap.dll", EntryPoint = "ArpaVQToMMCHD", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int _ArpaVQToMMCHD(string arpa, string cw, string output);
    [DllImport("ModelWrap.dll", EntryPoint = "ArpaToMMLM", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int _ArpaToMMLM(string arpa, string output);
    [DllImport("ModelWrap.dll", EntryPoint = "ArpaToMMVQ", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int _ArpaToMMVQ(string arpa, string cw, string output);
    [DllImport("ModelWrap.dll", EntryPoint = "ExtractTokmap", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern int _ExtractTokmap(string mmph);
    
    [DllImport("ModelWrap.dll", EntryPoint = "UseSharedMemoryMappedFiles", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern void _UseSharedMemoryMappedFiles(bool bUseShared);
    
    [DllImport("ModelWrap.dll", EntryPoint = "GetWarmupMemorySize", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern long _GetWarmupMemorySize();
    
    [DllImport("ModelWrap.dll", EntryPoint = "WarmupMemorySize", CharSet = CharSet.Unicode), SuppressUnmanagedCodeSecurity]
    private static extern bool _WarmupMemorySize(long nGrantedMemorySize, long nRequestedMemorySize);
    #endregion

    #region ctor
    /// <summary>
    /// Leaves no model loaded and no mapper, so LMLexicon returns null and
    /// LongestKnownContextSuffix takes its simple path. Scoring needs the loading constructor.
    /// </summary>
    public ModelWrapLM() { }

    public static int ModelServerRPCTimeout = 10000;
    /// <summary>
    /// Static switch returned by canBulk for every instance.
    /// </summary>
    public static bool BulkImplemented = true;

    /// <summary>
    /// Loads a local or remote language model.
    /// </summary>
    /// <param name="modelServerName">LM name or ip:port</param>
    /// <param name="strTokenMapFullPath">token map full path</param>
    /// <param name="local">local or remote lm; if local, modelServerName is the path to the arpa file.</param>
    /// <param name="iOrder">ngram order</param>
    /// <param name="dDiscount">discount passed to the model loader</param>
    /// <param name="vocab">emission vocab</param>
    /// <param name="enableBulkLookup">not used</param>
    /// <param name="endBoundaryMarker">end of sentence marker</param>
    public ModelWrapLM(string modelServerName, string strTokenMapFullPath, bool local, int iOrder, double dDiscount, IVocab vocab, bool enableBulkLookup, string endBoundaryMarker)
    {
      m_EndBoundaryMarker = endBoundaryMarker;
      m_iOrder = iOrder;
      m_vocab = vocab;
      m_fLocal = local;
      int iHr = 0;
      IVocab lexicon = null;  // LM lexicon
      // Local load: the name is a file path, and its lowercased file name becomes the lexicon
      // cache key. For example, "C:\\lm\\En.ARPA" is keyed as "en.arpa".
      if (local)
      {
        if ((iHr = LoadLocalLanguageModel(modelServerName, dDiscount, out m_iLMIndex)) != 0)
          throw new ModelException(String.Format(  "Failed to load local LM {0}", modelServerName), iHr);
        if (m_iLMIndex == 0)
          throw new Exception("LoadLocalLanguageModel has returned S_OK, but index is 0. This should never happen. File:" + modelServerName + "; see modelwrap.log for more details.");
        m_ModelName = System.IO.Path.GetFileName(modelServerName).ToLowerInvariant();
        lexicon = LoadTokens(s_NameToVocab, m_ModelName);
      }
      else
      {
        // Remote models always use the simple longest-context rule, never the native suffix
        // lookup.
        m_SimpleLongestContext = true;	// no context scoped bulk lookup is allowed over any form of remote connection.
        string sModel, sServer;
        // For example, "news@server:5000" gives model "news" and server "server:5000".
        ParseServerString(modelServerName, out sModel, out sServer);
        if ((iHr = LoadRemoteLanguageModel(sModel, sServer, strTokenMapFullPath, dDiscount, iOrder, out m_iModelHandle, out m_iLMIndex)) != 0)
          throw new ModelException(String.Format(  "Failed to load LM {0} from server {1}", sModel, sServer), iHr);
        if (m_iLMIndex == 0)
          throw new Exception(String.Format("LoadRemoteLanguageModel has returned S_OK, but index({0}) is 0. This should never happen. File:{1}; see modelwrap.log for more details.", m_iLMIndex, modelServerName));

        // The cache key is the lowercased token-map path, so remote models sharing one token map
        // share one lexicon.
        lexicon = LoadTokens(s_NameToVocab, strTokenMapFullPath.ToLowerInvariant());
      }
      if(lexicon == null)
        throw new Exception("Loading LM Vocab failed" + modelServerName);
      // The mapper exists only after a lexicon was obtained. Members that use it assume this
      // constructor completed.
      m_vocabMapper = new VocabMapper(m_vocab, lexicon);
    }

    /// <summary>
    /// Splits at the first '@'. Without one, the whole string is the model name and the server is
    /// null.
    /// </summary>
    private static void ParseServerString(string str, out string sModel, out string sServer)
    {
      int iPos = str.IndexOf('@');
      if (iPos == -1)
      {
        sModel = str;
        sServer = null;
      }
      else
      {
        sModel = str.Substring(0, iPos);
        sServer = str.Substring(iPos + 1);
      }
    }

    /// <summary>
    /// Does nothing when no mapper exists.
    /// </summary>
    public void FlushVocabMap()
    {
      if (m_vocabMapper != null)
        m_vocabMapper.Flush();
    }
    #endregion

    #region Members

    /// <summary>
    /// Thin static wrappers over the native file conversion routines; they return the native status
    /// code unchanged and need no loaded model.
    /// </summary>
    public static int ArpaVQToMMPH(string arpa, string cw, string output)
    {
      return _ArpaVQToMMPH(arpa,cw,output);
    }

    public static int ArpaVQToMMCHD(string arpa, string cw, string output)
    {
      return _ArpaVQToMMCHD(arpa, cw, output);
    }

    public static int ArpaToMMLM(string arpa, string output)
    {
      return _ArpaToMMLM(arpa, output);
    }

    public static int ArpaToMMVQ(string arpa, string cw, string output)
    {
      return _ArpaToMMVQ(arpa, cw, output);
    }

    public static int ExtractTokmap(string mmph)
    {
      return _ExtractTokmap( mmph);
    }

    /// <summary>
    /// Static switch passed straight to the native library; it is independent of any instance.
    /// </summary>
    public static void UseSharedMemoryMappedFiles(bool bUseShared)
    {
      _UseSharedMemoryMappedFiles(bUseShared);
    }
    
    	/// <summary>
    	/// Static wrappers over the native memory warm-up queries.
    	/// </summary>
    	public static long GetWarmupMemorySize()
	{
	    return _GetWarmupMemorySize();
	}
	
	public static bool WarmupMemorySize(long nGrantedMemorySize, long nRequestedMemorySize)
	{
	    return _WarmupMemorySize(nGrantedMemorySize, nRequestedMemorySize);
	}

    public void Dispose()
    {
      // Unloads by the native index; the boolean result is discarded.
      UnloadLanguageModel(m_iLMIndex);
    }

    public string BeginBoundaryMarker { get { return BeginSentMarker; } }
    /// <summary>
    /// Looked up in m_vocab, which is the client vocab unless LMTokenType switched it to the LM
    /// lexicon; the same holds for EndBoundaryMarkerID.
    /// </summary>
    public int BeginBoundaryMarkerID { get { return m_vocab[BeginBoundaryMarker]; } }
    public string EndBoundaryMarker { get { return m_EndBoundaryMarker; } }
    public int EndBoundaryMarkerID { get { return m_vocab[EndBoundaryMarker]; } }

    public int NGramOrder { get { return m_iOrder; } }
    /// <summary>
    /// Reads and writes the penalty in the native model; the status codes of both calls are not
    /// checked.
    /// </summary>
    public double OOVPenalty
    {
      get
      {
        double penalty;
        GetOOVPenalty(m_iLMIndex, out penalty);
        return penalty;
      }

      set { SetOOVPenalty(m_iLMIndex, value); }
    }

    /// <summary>
    /// Looks the string up in the LM lexicon, not the client vocab. It is OOV when the lookup
    /// yields the lexicon's Unk value, which LoadTokens sets to -2.
    /// </summary>
    public bool IsTokenOOV(string s)
    {
      if(m_vocabMapper == null || m_vocabMapper.TargetVocab==null)
        throw new Exception("Vocab mapper is not initialized when looking for OOVs");
      return (m_vocabMapper.TargetVocab.Lookup(s) == m_vocabMapper.TargetVocab.Unk);
    }

    public double NGramProbability(ICollection<string> isToks)
    {
      // This path calls Lookup, not Encode, on the lexicon, so it refuses to run when the mapper
      // is configured to encode new words.
      if (m_vocabMapper.EncodeDuringMapping)
      {
        // The assumption is that we're doing lookup mode only, so there's no need to allocate new words in the base lexicon.
        throw new Exception("When using LM lookup, we should not encode new LM words (EncodeDuringMapping==true)");
      }
      #region Convert input into integer form (upon m_vocabMapper)
      int iLen = isToks.Count;
      int[] rgi = new int[iLen];
      int ii = 0;
      foreach (string s in isToks)
      {
        // Tokens are placed in enumeration order of the collection, which is the n-gram order sent
        // to the model.
        rgi[ii++] = m_vocabMapper.TargetVocab.Lookup(s);
      }
      #endregion
      #region Score it
      {
        double dProb;
        int iHr;
        // The native call yields a probability, not a log; the NGramLogprob overloads take its
        // log.
        if ((iHr = ScoreNgramIds(m_iLMIndex, rgi, iLen, out dProb)) != 0)
          throw new ModelException(CreateErrorMsg("ScoreNgramIds"), iHr);
        return dProb;
      }
      #endregion
    }
    public double NGramProbability(int[] iiToks)
    {
      return NGramProbability(iiToks, 0, iiToks.Length);
    }
    /// <summary>
    /// Scores the window iiToks[iOffset .. iOffset+iLength-1]. For example, a five-element array
    /// with offset 2 and length 3 scores elements 2, 3 and 4. Client IDs are translated through the
    /// mapper indexer, and the mapper is preloaded first whenever the source vocab is non-empty.
    /// </summary>
    public double NGramProbability(int[] iiToks, int iOffset, int iLength)
    {
      #region Convert input into integer form (upon m_vocabMapper)

      int i = 0;
      double d = 0.0;
      int[] rgi = new int[iLength];
      if(m_vocabMapper.SourceVocab.VocabSize>0)
        m_vocabMapper.Preload();
      for (int l = 0; l < iLength; l++)
        rgi[l] = m_vocabMapper[iiToks[iOffset + l]];
      #endregion
      #region Score it
      if ((i = ScoreNgramIds(m_iLMIndex, rgi, iLength, out d)) != 0)
        throw new ModelException(CreateErrorMsg("ScoreNgramIds"), i);
      return d;
      #endregion
    }

    private string CreateErrorMsg(string methodName)
    {
      // For remote models the name is null, so the message ends after "on model".
      return string.Format("{0} failed on model {1} ", methodName,m_ModelName);
    }

    /// <summary>
    /// Just log of NGramProbability
    /// </summary>
    public double NGramLogprob(ICollection<string> isToks)
    {
      // A zero probability gives negative infinity here.
      return Math.Log(NGramProbability(isToks));
    }
    public double NGramLogprob(int[] iiToks)
    {
      return Math.Log(NGramProbability(iiToks));
    }
    public double NGramLogprob(int[] iiToks, int iOffset, int iLength)
    {
      return Math.Log(NGramProbability(iiToks, iOffset, iLength));
    }
    
    public int LongestKnownContextSuffix(int[] rgi)
    {
      return LongestKnownContextSuffix(rgi, 0, rgi.Length);
    }
    public bool SimpleLongestContext { get { return m_SimpleLongestContext; } set { m_SimpleLongestContext = value; } }
    /// <summary>
    /// Public field behind SimpleLongestContext; the remote constructor forces it to true.
    /// </summary>
    public bool m_SimpleLongestContext = false;
    /// <summary>
    /// In simple mode the answer is min(order-1, length). For example, order 3 with 5 tokens gives
    /// 2, and order 3 with 1 token gives 1. Otherwise client IDs are mapped to LM IDs and the
    /// native model is asked, and -1 from it is treated as failure.
    /// </summary>
    public int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLength)
    {
      int iSuffix;
      if (m_SimpleLongestContext || m_vocabMapper==null)
        iSuffix = Math.Min(m_iOrder - 1, iLength);
      else
      {
        int[] rgiLM = new int[iLength];

        for (int iNgram = 0; iNgram < iLength; iNgram++)
          rgiLM[iNgram] = m_vocabMapper[rgi[iOffset + iNgram]];


        iSuffix = LongestKnownContextSuffixIds(m_iLMIndex, rgiLM, iLength);
        if (iSuffix == -1)
          throw new Exception("failed to check for context!");
      }
      return iSuffix;
    }


    public bool canBulk { get { return BulkImplemented; } }
    /// <summary>
    /// String overload: tokens go through the LM lexicon with Lookup, like the string
    /// NGramProbability, and scoring uses the bulk call without a context string.
    /// </summary>
    public void bulkLoad(ICollection<string[]> ngramList, out double[] logprobs)
    {
      if (m_vocabMapper.EncodeDuringMapping)
      {
        // The assumption is that we're doing lookup mode only, so there's no need to allocate new words in the base lexicon.
        throw new Exception("When using LM lookup, we should not encode new LM words (EncodeDuringMapping==true)");
      }
      #region Convert list of ngrams into integer-flattened jagged array with a secondary integer array to demarcate sub-array (ngram) offsets
      // An empty list yields a null array, not an empty one, so callers must check for null.
      if (ngramList.Count == 0)
      {
        logprobs = null;
        return;
      }
      // Large batches still run; only a warning with DebugString is logged.
      if (ngramList.Count > 1000)
      {
        Logger.WriteLine(string.Format("WARNING!! bulkLoad called with {0} entries. DebugString=({1}))",ngramList.Count,this.DebugString));
      }
      // Offsets hold running lengths. For n-grams of lengths 3, 2 and 3, offsets become [0, 3, 5,
      // 8], and n-gram k occupies flattened positions offsets[k] up to offsets[k+1]-1.
      int[] offsets = new int[ngramList.Count + 1];
      offsets[0] = 0;
      int iBuffer = 1;
      foreach (string[] r in ngramList)
      {
        offsets[iBuffer] = offsets[iBuffer - 1] + r.Length;
        iBuffer++;
      }

      // The last offset is the total token count, 8 in the example above.
      int[] flattened_data = new int[offsets[offsets.Length - 1]];
      iBuffer = 0;
      // The collection is enumerated twice, so both passes must see the n-grams in the same order
      // for offsets and data to line up.
      foreach (string[] r in ngramList)
        for (int i = 0; i < r.Length; i++)
          flattened_data[iBuffer++] = m_vocabMapper.TargetVocab.Lookup(r[i]);
      #endregion
      #region Score it
      {
        // Convert to logprob

        logprobs = new double[ngramList.Count];
        {
          int iHr = 0;
          // The native call fills logprobs with one probability per n-gram.
          if ((iHr = ScoreNgramIdsBulk(m_iLMIndex, flattened_data, flattened_data.Length, offsets, offsets.Length, logprobs, logprobs.Length)) != 0)
            throw new ModelException(CreateErrorMsg("ScoreNgramBulk"), iHr);
          {
            // Probabilities are replaced in place by their natural logs.
            for (int i = 0; i < logprobs.Length; i++)
              logprobs[i] = Math.Log(logprobs[i]);
          }
        }
      }
      #endregion
    }

    /// <summary>
    /// Integer overload over client IDs: IDs go through the mapper indexer, and scoring uses
    /// ScoreNgramIdsBulk2 with ContextId. The mapper null check comes after the empty-list return,
    /// so an empty list succeeds even without a model.
    /// </summary>
    public virtual void bulkLoad(ICollection<int[]> ngramList, out double[] logprobs)
    {
      #region Convert list of ngrams into integer-flattened jagged array with a secondary integer array to demarcate sub-array (ngram) offsets
      if (ngramList.Count == 0)
      {
        logprobs = null;
        return;
      }
      if (ngramList.Count > 1000)
      {
        Logger.WriteLine(string.Format("WARNING!! bulkLoad called with {0} entries. DebugString=({1}))",ngramList.Count,this.DebugString));
      }
      if (m_vocabMapper == null)
        throw new InvalidOperationException("Unable to use the bulkLoad interface with TokenIDs in none-bulk mode");
      // Same offset layout as the string overload: n-gram k spans offsets[k] up to offsets[k+1]-1
      // in the flattened array.
      int[] offsets = new int[ngramList.Count + 1];
      offsets[0] = 0;
      int iBuffer = 1;
      foreach (int[] r in ngramList)
      {
        offsets[iBuffer] = offsets[iBuffer - 1] + r.Length;
        iBuffer++;
      }
      // The following preload pays off if we have a decent amount of data to encode at once.
      if(m_vocabMapper.SourceVocab.VocabSize>0)
        m_vocabMapper.Preload();
      int[] flattened_data = new int[offsets[offsets.Length - 1]];
      iBuffer = 0;
      foreach (int[] r in ngramList)
        for (int i = 0; i < r.Length; i++)
          flattened_data[iBuffer++] = m_vocabMapper[r[i]];
      #endregion
      #region Score it
      {
        // Convert to logprob 

        logprobs = new double[ngramList.Count];
        {
          int iHr = 0;
          if ((iHr = ScoreNgramIdsBulk2(m_iLMIndex, flattened_data, flattened_data.Length, offsets, offsets.Length, logprobs, logprobs.Length,ContextId)) != 0)
            throw new ModelException(CreateErrorMsg("ScoreNgramBulk"), iHr);
          {
            // As in the string overload, the returned probabilities become natural logs in place.
            for (int i = 0; i < logprobs.Length; i++)
              logprobs[i] = Math.Log(logprobs[i]);
          }
        }
      }
      #endregion
    }

    /// <summary>
    /// Does nothing; the mapper's cached mappings are cleared through FlushVocabMap instead.
    /// </summary>
    public void FlushCache()
    {
    }

    public IVocab Vocab { get { return m_vocab; } }
    public VocabMapper VocabMap { get { return m_vocabMapper; } }
    /// <summary>
    /// Null until the loading constructor has built the mapper.
    /// </summary>
    public IVocab LMLexicon{ get { if (m_vocabMapper == null) return null; else return m_vocabMapper.TargetVocab; } }
    #endregion

    #region Encode/Decode (Vocab. Mapper, LM Lexicon)
    /// <summary>
    /// Loads the LM lexicon from the model wrap, or takes the shared one already stored in the inventory under the given key.
    /// </summary>
    private IVocab LoadTokens<T>(Dictionary<T, IVocab> VocabInventory, T iModelHandle)
    {
      IVocab cLMVocab = null;

      IntPtr pvStr = IntPtr.Zero;
      int cItems;
      int iHr;
      // The cache is checked once without the lock and again inside it, so only one instance
      // builds and inserts a lexicon for a given key.
      if (!VocabInventory.TryGetValue(iModelHandle, out cLMVocab))
      {
        // The native call returns cItems pointers to wide strings, laid out back to back starting
        // at pvStr.
        if ((iHr = GetLMTokens(m_iLMIndex, out cItems, out pvStr)) == 0)
        {
          // have to lock so that even some other instance trying to grab it under the dict lock will find it instead
          lock (s_ExternalVocabLock)
          {
            if (!VocabInventory.TryGetValue(iModelHandle, out cLMVocab))
            {
              // Token i must receive ID i so that lexicon IDs equal the native model's IDs. A
              // repeated token would get its earlier ID from Encode and trigger the exception
              // below.
              cLMVocab = new Vocab(false, cItems);
              int j = 0;
              int iSkipToNext = 0;
              // Unk is set to -2 before any encoding, so it cannot coincide with any real ID from
              // 0 to cItems-1.
              cLMVocab.Unk = -2;
              for (int i = 0; i < cItems; i++)
              {
                // Pointer i lies at byte offset i*IntPtr.Size. With 8-byte pointers, the third
                // string's pointer is at offset 16.
                IntPtr pvIter = Marshal.ReadIntPtr(pvStr, iSkipToNext);
                iSkipToNext += IntPtr.Size;
                string s = Marshal.PtrToStringUni(pvIter);
                if (i != (j = cLMVocab.Encode(s)))
                  throw new InvalidOperationException(string.Format("Vocab ID for {0} should be {1}, but Encode returned {2}", s, i, j));
              }
              // Done inserting into the vocab, so it can be locked.
              cLMVocab.Lock();
              // Only a fully filled and locked lexicon is stored in the shared cache.
              VocabInventory.Add(iModelHandle, cLMVocab);
            }
          }
        }
        else
          throw new ModelException(CreateErrorMsg("GetLMTokens"), iHr);
      }
      // When the lexicon came from the cache, pvStr is still IntPtr.Zero at this point.
      ReleaseLMTokens(m_iLMIndex, pvStr);
      return cLMVocab;
    }


    /// <summary>
    /// Shared LM lexicons, keyed by model name or token map path, so that instances loading the same model share one vocab.
    /// </summary>
    private static Dictionary<string, IVocab> s_NameToVocab = new Dictionary<string, IVocab>();
    /// <summary>
    /// Guards building and inserting lexicons into the shared cache across instances.
    /// </summary>
    private static object s_ExternalVocabLock=new object();

    public override string ToString()
    {
      string sDescription=string.Empty;
      if(LMLexicon!=null)
        sDescription=String.Format("LM Lexicon size = {0:#,0}",LMLexicon.VocabSize);
      return sDescription;
    }

    #endregion

    /// <summary>
    /// Free-form text included in the bulkLoad warnings for batches over 1000 n-grams.
    /// </summary>
    public string DebugString { get; set; }
  }
}
