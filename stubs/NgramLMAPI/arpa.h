/* Part of the stand-ins for the native language-model libraries NgramLMAPI.dll and ModelWrap.dll, which
 * can't be had: a back-off n-gram model read from an ARPA file, answering as Common's ArpaLM does.
 * Words are numbered 0, 1, ... in the order of the file's 1-grams; any other number is an unknown word.
 * arpa_log10prob gives log10 p(w[n-1] | w[0..n-2]): the n-gram's own log10 prob if the model holds it, else
 * the backoff of its context (when the model holds the context) plus the same for the context one word
 * shorter; an unknown word gets the backoffs and -99 (a probability of 1e-99). */
#ifndef ARPA_H
#define ARPA_H

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ARPA_MAX_ORDER 8
#define ARPA_UNKNOWN_LOG10 (-99.0)

typedef struct
{
    int n;
    int w[ARPA_MAX_ORDER];
    double prob, backoff; /* log10 */
    int used;
} arpa_entry;

typedef struct
{
    int order;
    int nwords;
    char **words;        /* id -> word */
    arpa_entry *table;   /* n-grams, open addressing */
    size_t size;         /* slots: a power of two */
    size_t count;
} arpa_model;

static size_t arpa_hash(const int *w, int n)
{
    size_t h = 1469598103934665603ULL;
    for (int i = 0; i < n; i++)
        h = (h ^ (size_t)(unsigned)w[i]) * 1099511628211ULL;
    return h ^ (size_t)n;
}

static arpa_entry *arpa_slot(const arpa_model *m, const int *w, int n)
{
    size_t i = arpa_hash(w, n) & (m->size - 1);
    for (;; i = (i + 1) & (m->size - 1))
    {
        arpa_entry *e = &m->table[i];
        if (!e->used || (e->n == n && memcmp(e->w, w, n * sizeof(int)) == 0))
            return e;
    }
}

static const arpa_entry *arpa_find(const arpa_model *m, const int *w, int n)
{
    for (int i = 0; i < n; i++)
        if (w[i] < 0 || w[i] >= m->nwords)
            return NULL;
    const arpa_entry *e = arpa_slot(m, w, n);
    return e->used ? e : NULL;
}

/* the id of a word of the model, or -1 */
static int arpa_word_id(const arpa_model *m, const char *s)
{
    for (int i = 0; i < m->nwords; i++) /* a linear search: the models served are small */
        if (strcmp(m->words[i], s) == 0)
            return i;
    return -1;
}

static void arpa_free(arpa_model *m)
{
    if (!m)
        return;
    for (int i = 0; i < m->nwords; i++)
        free(m->words[i]);
    free(m->words);
    free(m->table);
    free(m);
}

/* reads an ARPA file (UTF-8, with or without a byte order mark); NULL when it can't */
static arpa_model *arpa_load(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return NULL;
    arpa_model *m = calloc(1, sizeof(arpa_model));
    long counts[ARPA_MAX_ORDER + 1] = { 0 }, total = 0;
    char line[8192];
    int section = 0, ok = 0, nwordsMax = 0;
    while (fgets(line, sizeof line, f))
    {
        char *p = line;
        if ((unsigned char)p[0] == 0xEF && (unsigned char)p[1] == 0xBB && (unsigned char)p[2] == 0xBF)
            p += 3;
        p[strcspn(p, "\r\n")] = 0;
        int k;
        long c;
        if (sscanf(p, "ngram %d=%ld", &k, &c) == 2 && section == 0)
        {
            if (k < 1 || k > ARPA_MAX_ORDER)
                break;
            counts[k] = c;
            total += c;
            if (k > m->order)
                m->order = k;
        }
        else if (p[0] == '\\' && sscanf(p, "\\%d-grams:", &k) == 1)
        {
            if (k < 1 || k > m->order)
                break;
            section = k;
            if (!m->table)
            {
                for (m->size = 16; m->size < 2 * (size_t)total + 16; m->size *= 2)
                    ;
                m->table = calloc(m->size, sizeof(arpa_entry));
                nwordsMax = (int)counts[1];
                m->words = calloc(nwordsMax + 1, sizeof(char *));
            }
        }
        else if (strcmp(p, "\\end\\") == 0)
        {
            ok = section > 0;
            break;
        }
        else if (section > 0)
        {
            char *tok[ARPA_MAX_ORDER + 2];
            int ntok = 0;
            for (char *t = strtok(p, " \t"); t && ntok < ARPA_MAX_ORDER + 2; t = strtok(NULL, " \t"))
                tok[ntok++] = t;
            if (ntok == 0)
                continue;
            if (ntok != section + 1 && ntok != section + 2)
                break;
            arpa_entry e = { 0 };
            e.n = section;
            e.prob = atof(tok[0]);
            e.backoff = ntok == section + 2 ? atof(tok[section + 1]) : 0.0;
            e.used = 1;
            for (int i = 0; i < section; i++)
            {
                int id = section == 1 ? m->nwords : arpa_word_id(m, tok[1 + i]);
                if (section == 1)
                {
                    if (m->nwords >= nwordsMax)
                        goto done;
                    m->words[m->nwords++] = strdup(tok[1]);
                }
                if (id < 0)
                    goto done;
                e.w[i] = id;
            }
            *arpa_slot(m, e.w, e.n) = e;
            m->count++;
        }
    }
done:
    fclose(f);
    if (!ok)
    {
        arpa_free(m);
        return NULL;
    }
    return m;
}

/* log10 p(w[n-1] | w[0..n-2]), from the last order words at most */
static double arpa_log10prob(const arpa_model *m, const int *w, int n)
{
    double backoffs = 0.0;
    if (n > m->order)
    {
        w += n - m->order;
        n = m->order;
    }
    for (int k = 0; k < n; k++)
    {
        const arpa_entry *e = arpa_find(m, w + k, n - k);
        if (e)
            return backoffs + e->prob;
        if (n - k > 1 && (e = arpa_find(m, w + k, n - k - 1)) != NULL)
            backoffs += e->backoff;
    }
    return backoffs + ARPA_UNKNOWN_LOG10;
}

#endif
