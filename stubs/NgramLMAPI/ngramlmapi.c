/* Stand-in for the native n-gram library NgramLMAPI.dll that Common's BinaryLM calls; it can't be had.
 * It answers from an ARPA file (see arpa.h) with the five functions BinaryLM imports. The model's words
 * are numbered as BinaryLM's vocab file must list them: 0 is the unknown word, then the words of the
 * ARPA file's 1-grams, in order, from 1. The vocab name OpenLM is given is not used.
 * Build (Mono finds it beside the program as libNgramLMAPI.so):
 *   cc -shared -fPIC -o libNgramLMAPI.so ngramlmapi.c -lm */
#include <math.h>
#include "arpa.h"

typedef struct
{
    int order;
    arpa_model *model;
} ngram_lm;

/* a language model of at most o words, still without a model */
void *NewLM(int o)
{
    ngram_lm *lm = calloc(1, sizeof(ngram_lm));
    lm->order = o;
    return lm;
}

void OpenLM(void *p, const char *lm_name, const char *v_name)
{
    ngram_lm *lm = p;
    arpa_free(lm->model);
    lm->model = arpa_load(lm_name);
    if (!lm->model)
        fprintf(stderr, "NgramLMAPI: cannot read the ARPA model %s\n", lm_name);
}

/* p(wids[len-1] | wids[0..len-2]); 0 without a model */
double GetProb(void *p, const int *wids, int len)
{
    ngram_lm *lm = p;
    int w[ARPA_MAX_ORDER];
    if (!lm->model || len <= 0)
        return 0.0;
    if (len > lm->order)
    {
        wids += len - lm->order;
        len = lm->order;
    }
    if (len > ARPA_MAX_ORDER)
    {
        wids += len - ARPA_MAX_ORDER;
        len = ARPA_MAX_ORDER;
    }
    for (int i = 0; i < len; i++)
        w[i] = wids[i] - 1;
    return pow(10.0, arpa_log10prob(lm->model, w, len));
}

double DeleteLM(void *p)
{
    ngram_lm *lm = p;
    if (lm)
        arpa_free(lm->model);
    free(lm);
    return 0.0;
}

int GetOrder(void *p)
{
    return ((ngram_lm *)p)->order;
}
