/* Stand-in for chunker.dll, the native chunker of the Chunker analysis (ChunkerAnalyzer):
 *   BOOL Init(BSTR dataFolder)                                  reads dataFolder/word-tags.txt
 *   BOOL TagSentenceBSTR(BSTR input, BSTR *output, int option)  chunks one sentence
 * cdecl, Unicode BSTRs. A small working chunker: it tags the space-separated tokens of the input with
 * the word-to-tag list (lines `word<TAB>TAG`, words lowercase; unknown words by their shape) and groups
 * them into noun, verb and prepositional phrases:
 *   [NP The/DT cat/NN] [VP sat/VBD] [PP on/IN] [NP the/DT mat/NN] ./.
 * Tokens in no chunk stand alone as word/TAG. Option 0 is the only one. FALSE before a good Init.
 * Build: cc -shared -fPIC -o libchunker.so chunker.c (Mono finds "chunker.dll" as libchunker.so). */
#include <ctype.h>
#include <stdio.h>
#include "bstr.h"

struct entry { char *word, *tag; };

static struct entry *lexicon;
static size_t lexicon_size;
static int loaded;

static int by_word(const void *a, const void *b)
{
    return strcmp(((const struct entry *)a)->word, ((const struct entry *)b)->word);
}

static void clear(void)
{
    size_t i;
    for (i = 0; i < lexicon_size; i++)
        free(lexicon[i].word), free(lexicon[i].tag);
    free(lexicon);
    lexicon = NULL;
    lexicon_size = 0;
    loaded = 0;
}

int Init(BSTR data_folder)
{
    char *folder = bstr_to_utf8(data_folder), *path = malloc(strlen(folder) + 32), line[1024];
    size_t cap = 0;
    FILE *f;
    clear();
    sprintf(path, "%s/word-tags.txt", folder);
    f = fopen(path, "r");
    free(folder);
    free(path);
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t'), *tag;
        if (!tab)
            continue;
        *tab = 0;
        tag = strtok(tab + 1, "\r\n\t ");
        if (!tag)
            continue;
        if (lexicon_size == cap)
            lexicon = realloc(lexicon, (cap = cap ? 2 * cap : 256) * sizeof *lexicon);
        lexicon[lexicon_size].word = strdup(line);
        lexicon[lexicon_size++].tag = strdup(tag);
    }
    fclose(f);
    qsort(lexicon, lexicon_size, sizeof *lexicon, by_word);
    loaded = 1;
    return 1;
}

static int ends_with(const char *s, const char *end)
{
    size_t n = strlen(s), m = strlen(end);
    return n > m + 1 && strcmp(s + n - m, end) == 0;
}

static const char *tag_of(const char *token)
{
    char *lower = strdup(token), *p;
    struct entry key, *found;
    int alnum = 0;
    for (p = lower; *p; p++) {
        *p = (char)tolower((unsigned char)*p);
        alnum |= isalnum((unsigned char)*p) || (unsigned char)*p >= 0x80;
    }
    key.word = lower;
    found = bsearch(&key, lexicon, lexicon_size, sizeof *lexicon, by_word);
    if (found)
        token = found->tag;
    else if (!alnum)
        ; /* punctuation is its own tag, as in the Penn Treebank */
    else if (strcmp(lower, "n't") == 0)
        token = "RB";
    else if (lower[0] == '\'')
        token = strcmp(lower, "'s") == 0 ? "POS" : strcmp(lower, "'ll") == 0 || strcmp(lower, "'d") == 0 ? "MD" : "VBP";
    else if (isdigit((unsigned char)lower[0]))
        token = "CD";
    else if (ends_with(lower, "ing"))
        token = "VBG";
    else if (ends_with(lower, "ed"))
        token = "VBD";
    else if (ends_with(lower, "ly"))
        token = "RB";
    else if (isupper((unsigned char)token[0]))
        token = "NNP";
    else if (ends_with(lower, "s") && !ends_with(lower, "ss"))
        token = "NNS";
    else
        token = "NN";
    free(lower);
    return token;
}

/* Whether tag is one of the space-separated tags of list. */
static int is(const char *tag, const char *list)
{
    size_t n = strlen(tag);
    const char *p;
    for (p = strstr(list, tag); p; p = strstr(p + 1, tag))
        if ((p == list || p[-1] == ' ') && (p[n] == ' ' || p[n] == 0))
            return 1;
    return 0;
}

#define VERB(t) (is(t, "MD VB VBD VBG VBN VBP VBZ"))
#define NOUN(t) (is(t, "NN NNS NNP NNPS CD"))
#define NP_PART(t) (is(t, "DT PDT PRP$ WP$ JJ JJR JJS POS") || NOUN(t))
#define NP_START(t) (is(t, "DT PDT PRP$ WP$"))
#define NP_ALONE(t) (is(t, "PRP EX WP WDT"))

/* Whether the verb group goes on at token i: a verb, "to" before a verb, or adverbs before a verb. */
static int verb_goes_on(const char **tags, int i, int n)
{
    if (i < n && is(tags[i], "TO"))
        return i + 1 < n && VERB(tags[i + 1]);
    while (i < n && is(tags[i], "RB RBR RBS RP"))
        i++;
    return i < n && VERB(tags[i]);
}

static void append(char **out, size_t *len, size_t *cap, const char *s)
{
    size_t n = strlen(s);
    if (*len + n + 1 > *cap)
        *out = realloc(*out, *cap = 2 * (*len + n + 1));
    memcpy(*out + *len, s, n + 1);
    *len += n;
}

int TagSentenceBSTR(BSTR input, BSTR *output, int option)
{
    char *text, *tok, *out = NULL;
    const char **words, **tags;
    size_t len = 0, cap = 0;
    int n = 0, i = 0;
    *output = NULL;
    if (!loaded || option != 0)
        return 0;
    text = bstr_to_utf8(input);
    words = malloc((strlen(text) / 2 + 1) * sizeof *words);
    tags = malloc((strlen(text) / 2 + 1) * sizeof *tags);
    for (tok = strtok(text, " "); tok; tok = strtok(NULL, " "))
        tags[n] = tag_of(tok), words[n++] = tok;
    append(&out, &len, &cap, "");
    while (i < n) {
        const char *kind = NULL;
        int end = i + 1;
        if (NP_ALONE(tags[i]))
            kind = "NP";
        else if (NP_PART(tags[i])) {
            kind = "NP";
            while (end < n && NP_PART(tags[end]) && !(NP_START(tags[end]) && NOUN(tags[end - 1])))
                end++;
        } else if (VERB(tags[i]) || (is(tags[i], "TO") && verb_goes_on(tags, i, n))) {
            kind = "VP";
            while (end < n && verb_goes_on(tags, end, n))
                end++;
        } else if (is(tags[i], "IN TO"))
            kind = "PP";
        if (len)
            append(&out, &len, &cap, " ");
        if (kind)
            append(&out, &len, &cap, "["), append(&out, &len, &cap, kind), append(&out, &len, &cap, " ");
        for (; i < end; i++) {
            append(&out, &len, &cap, words[i]);
            append(&out, &len, &cap, "/");
            append(&out, &len, &cap, tags[i]);
            append(&out, &len, &cap, i + 1 < end ? " " : kind ? "]" : "");
        }
    }
    *output = bstr_from_utf8(out);
    free(out);
    free(words);
    free(tags);
    free(text);
    return 1;
}
