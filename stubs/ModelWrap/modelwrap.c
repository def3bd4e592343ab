/* Stand-in for the native model library ModelWrap.dll that Common's ModelWrapLM calls; it can't be had.
 * It serves local language models read from ARPA files (see ../NgramLMAPI/arpa.h), with the functions
 * ModelWrapLM imports. A model's tokens (GetLMTokens) are the words of the ARPA file's 1-grams in order,
 * and token i has id i; any other id is an unknown word, whose probability is multiplied by the model's
 * OOV penalty (1 until it is set). Results are HRESULTs (0 for success). There is no model server
 * behind it: LoadRemoteLanguageModel fails. The stand-in's model file is the ARPA text itself, so the
 * conversions to memory-mapped formats copy it; the memory calls only keep their figures.
 * Strings come as UTF-16 (CharSet.Unicode). Build (Mono finds it beside the program as libModelWrap.so):
 *   cc -shared -fPIC -o libModelWrap.so modelwrap.c -lm */
#include <math.h>
#include <stdint.h>
#include "../NgramLMAPI/arpa.h"
#include "../NativeAnalyses/bstr.h" /* the UTF-8 and UTF-16 conversions */

#define S_OK 0
#define E_NOTIMPL ((int)0x80004001)
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define MAX_MODELS 64

typedef struct
{
    arpa_model *model;
    double oovPenalty;
    long long bytes;
} loaded_model;

static loaded_model s_models[MAX_MODELS + 1]; /* index 0 is never used */
static int s_useShared;

static char *utf8_from_utf16(const uint16_t *s)
{
    uint32_t n = 0;
    while (s[n])
        n++;
    return utf16_to_utf8(s, n);
}

static uint16_t *utf16_from_utf8(const char *s)
{
    size_t n;
    return utf8_to_utf16(s, 0, &n);
}

static loaded_model *model_at(int iModel)
{
    return iModel > 0 && iModel <= MAX_MODELS && s_models[iModel].model ? &s_models[iModel] : NULL;
}

static double score(loaded_model *lm, const int *rgi, int len)
{
    int w[ARPA_MAX_ORDER];
    if (len > ARPA_MAX_ORDER)
    {
        rgi += len - ARPA_MAX_ORDER;
        len = ARPA_MAX_ORDER;
    }
    memcpy(w, rgi, len * sizeof(int));
    double p = pow(10.0, arpa_log10prob(lm->model, w, len));
    if (len > 0 && (w[len - 1] < 0 || w[len - 1] >= lm->model->nwords))
        p *= lm->oovPenalty;
    return p;
}

int LoadLocalLanguageModel(const uint16_t *sFile, double dDiscount, int *index)
{
    char *path = utf8_from_utf16(sFile);
    arpa_model *m = arpa_load(path);
    FILE *f = fopen(path, "rb");
    long long bytes = 0;
    if (f)
    {
        fseek(f, 0, SEEK_END);
        bytes = ftell(f);
        fclose(f);
    }
    free(path);
    *index = 0;
    if (!m)
        return E_FAIL;
    for (int i = 1; i <= MAX_MODELS; i++)
        if (!s_models[i].model)
        {
            s_models[i].model = m;
            s_models[i].oovPenalty = 1.0;
            s_models[i].bytes = bytes;
            *index = i;
            return S_OK;
        }
    arpa_free(m);
    return E_FAIL;
}

int LoadRemoteLanguageModel(const uint16_t *pwzModel, const uint16_t *pwzServerPort, const uint16_t *pwzTokenMapPath,
                            double dDiscount, int iNGramOrder, int *iModelHandle, int *index)
{
    *iModelHandle = 0;
    *index = 0;
    return E_NOTIMPL;
}

int UnloadLanguageModel(int nModel)
{
    loaded_model *lm = model_at(nModel);
    if (!lm)
        return 0;
    arpa_free(lm->model);
    lm->model = NULL;
    return 1;
}

int ScoreNgramIds(int iModel, const int *rgi, int iLen, double *prob)
{
    loaded_model *lm = model_at(iModel);
    if (!lm || iLen <= 0)
        return E_INVALIDARG;
    *prob = score(lm, rgi, iLen);
    return S_OK;
}

int ScoreNgramIdsBulk(int iModel, const int *flat, int flatSize, const int *offsets, int offsetsSize, double *probs, int probsSize)
{
    loaded_model *lm = model_at(iModel);
    if (!lm || offsetsSize - 1 > probsSize)
        return E_INVALIDARG;
    for (int k = 0; k + 1 < offsetsSize; k++)
    {
        if (offsets[k] < 0 || offsets[k] >= offsets[k + 1] || offsets[k + 1] > flatSize)
            return E_INVALIDARG;
        probs[k] = score(lm, flat + offsets[k], offsets[k + 1] - offsets[k]);
    }
    return S_OK;
}

int ScoreNgramIdsBulk2(int iModel, const int *flat, int flatSize, const int *offsets, int offsetsSize, double *probs, int probsSize,
                       const uint16_t *wszContextId)
{
    return ScoreNgramIdsBulk(iModel, flat, flatSize, offsets, offsetsSize, probs, probsSize);
}

/* an array of the model's tokens, as UTF-16 strings, which ReleaseLMTokens frees */
int GetLMTokens(int iModel, int *count, void **pvStr)
{
    loaded_model *lm = model_at(iModel);
    if (!lm)
        return E_INVALIDARG;
    uint16_t **rg = malloc((lm->model->nwords + 1) * sizeof(uint16_t *));
    for (int i = 0; i < lm->model->nwords; i++)
        rg[i] = utf16_from_utf8(lm->model->words[i]);
    rg[lm->model->nwords] = NULL;
    *count = lm->model->nwords;
    *pvStr = rg;
    return S_OK;
}

int ReleaseLMTokens(int iModel, void *pvStr)
{
    uint16_t **rg = pvStr;
    if (!rg)
        return 0;
    for (int i = 0; rg[i]; i++)
        free(rg[i]);
    free(rg);
    return 1;
}

/* how many of the last ids (order - 1 at most) the model holds as an n-gram; -1 for no model */
int LongestKnownContextSuffixIds(int iModel, const int *rgi, int iLen)
{
    loaded_model *lm = model_at(iModel);
    if (!lm)
        return -1;
    int k = iLen < lm->model->order - 1 ? iLen : lm->model->order - 1;
    for (; k > 0; k--)
        if (arpa_find(lm->model, rgi + iLen - k, k))
            return k;
    return 0;
}

int GetOOVPenalty(int iModel, double *penalty)
{
    loaded_model *lm = model_at(iModel);
    if (!lm)
        return E_INVALIDARG;
    *penalty = lm->oovPenalty;
    return S_OK;
}

int SetOOVPenalty(int iModel, double penalty)
{
    loaded_model *lm = model_at(iModel);
    if (!lm)
        return E_INVALIDARG;
    lm->oovPenalty = penalty;
    return S_OK;
}

/* checks that arpa is a model and copies it to output */
static int copy_model(const uint16_t *arpa, const uint16_t *output)
{
    char *in = utf8_from_utf16(arpa), *out = utf8_from_utf16(output);
    arpa_model *m = arpa_load(in);
    int hr = E_FAIL;
    FILE *fi = m ? fopen(in, "rb") : NULL, *fo = fi ? fopen(out, "wb") : NULL;
    if (fo)
    {
        char buf[65536];
        size_t n;
        while ((n = fread(buf, 1, sizeof buf, fi)) > 0)
            fwrite(buf, 1, n, fo);
        hr = fclose(fo) == 0 ? S_OK : E_FAIL;
    }
    if (fi)
        fclose(fi);
    arpa_free(m);
    free(in);
    free(out);
    return hr;
}

int ArpaVQToMMPH(const uint16_t *arpa, const uint16_t *cw, const uint16_t *output) { return copy_model(arpa, output); }
int ArpaVQToMMCHD(const uint16_t *arpa, const uint16_t *cw, const uint16_t *output) { return copy_model(arpa, output); }
int ArpaToMMLM(const uint16_t *arpa, const uint16_t *output) { return copy_model(arpa, output); }
int ArpaToMMVQ(const uint16_t *arpa, const uint16_t *cw, const uint16_t *output) { return copy_model(arpa, output); }

/* writes the model's tokens, one a line, to <mmph>.mmtmcb (the token map LanguageModel.GetTokCodeFileName names) */
int ExtractTokmap(const uint16_t *mmph)
{
    char *in = utf8_from_utf16(mmph);
    arpa_model *m = arpa_load(in);
    char *out = malloc(strlen(in) + 8);
    strcat(strcpy(out, in), ".mmtmcb");
    FILE *fo = m ? fopen(out, "w") : NULL;
    int hr = E_FAIL;
    if (fo)
    {
        for (int i = 0; i < m->nwords; i++)
            fprintf(fo, "%s\n", m->words[i]);
        hr = fclose(fo) == 0 ? S_OK : E_FAIL;
    }
    arpa_free(m);
    free(in);
    free(out);
    return hr;
}

void UseSharedMemoryMappedFiles(int bUseShared)
{
    s_useShared = bUseShared;
}

/* the bytes of the model files loaded */
long long GetWarmupMemorySize(void)
{
    long long n = 0;
    for (int i = 1; i <= MAX_MODELS; i++)
        if (s_models[i].model)
            n += s_models[i].bytes;
    return n;
}

int WarmupMemorySize(long long nGrantedMemorySize, long long nRequestedMemorySize)
{
    return nGrantedMemorySize >= nRequestedMemorySize;
}
