/* Stand-in for nlpenu.dll, NLPWin's English parser, as NlpwinAmrAnalyzer loads it (LoadLibrary) and calls it
 * (WINAPI, which is cdecl here; Unicode BSTRs):
 *   BOOL NLPInit(void *ui, BOOL processIniFiles, void *dictPath)
 *   BOOL NLPCommand3(BSTR command, BOOL verbose, BOOL interactive, BOOL graphical, BSTR *results, BSTR *errors)
 *   void NLPTerminate(void)
 * It parses nothing: a plain stand-in that knows three commands.
 *   set tokens on|off    whether analyze writes the sentence's tokens
 *   set amr on|off       whether analyze writes the sentence's AMR
 *   analyze <sentence>   one "@@T <n>\t<token>" line a token (a run of letters and digits, with ' - . inside
 *                        it, or any other character but a space), then the AMR on "@@A " lines: a plain one
 *                        that names the words in order, (s / sentence :op1 "The" :op2 "cat" ...)
 * Any other command, and every command before NLPInit, fails with a message in errors.
 * Build: cc -shared -fPIC -o nlpenu.dll nlpenu.c (loaded by that name through the kernel32 stand-in). */
#include <stdio.h>
#include "bstr.h"

static int initialized, show_tokens, show_amr;

int NLPInit(void *ui, int process_ini_files, void *dict_path)
{
    (void)ui, (void)process_ini_files, (void)dict_path;
    initialized = 1;
    show_tokens = show_amr = 0;
    return 1;
}

void NLPTerminate(void)
{
    initialized = 0;
}

static void set(BSTR *s, const char *text)
{
    bstr_free(*s);
    *s = bstr_from_utf8(text);
}

static int word_char(unsigned char c)
{
    return (c >= '0' && c <= '9') || ((c | 0x20) >= 'a' && (c | 0x20) <= 'z') || c >= 0x80;
}

/* The end of the token that starts at p. */
static const char *token_end(const char *p)
{
    if (!word_char((unsigned char)*p))
        return p + 1;
    while (word_char((unsigned char)*p) || (*p && strchr("'-.", *p) && word_char((unsigned char)p[1])))
        p++;
    return p;
}

static void analyze(const char *sentence, char *out)
{
    const char *p = sentence, *end;
    int n = 0, words = 0;
    for (; *p; p = end) {
        if (strchr(" \t\r\n", *p)) {
            end = p + 1;
            continue;
        }
        end = token_end(p);
        if (show_tokens)
            out += sprintf(out, "@@T %d\t%.*s\n", ++n, (int)(end - p), p);
    }
    if (!show_amr)
        return;
    out += sprintf(out, "@@A (s / sentence");
    for (p = sentence; *p; p = end) {
        end = strchr(" \t\r\n", *p) ? p + 1 : token_end(p);
        if (word_char((unsigned char)*p))
            out += sprintf(out, "\n@@A    :op%d \"%.*s\"", ++words, (int)(end - p), p);
    }
    sprintf(out, ")\n");
}

int NLPCommand3(BSTR command, int verbose, int interactive, int graphical, BSTR *results, BSTR *errors)
{
    char *cmd = bstr_to_utf8(command), *out = malloc(48 * strlen(cmd) + 64);
    int ok = 1;
    (void)verbose, (void)interactive, (void)graphical;
    *out = 0;
    if (!initialized)
        ok = 0, sprintf(out, "NLPInit has not been called");
    else if (strncmp(cmd, "analyze ", 8) == 0)
        analyze(cmd + 8, out);
    else if (strcmp(cmd, "set tokens on") == 0 || strcmp(cmd, "set tokens off") == 0)
        show_tokens = cmd[12] == 'n';
    else if (strcmp(cmd, "set amr on") == 0 || strcmp(cmd, "set amr off") == 0)
        show_amr = cmd[9] == 'n';
    else
        ok = 0, sprintf(out, "unknown command: %s", cmd);
    set(ok ? results : errors, out);
    free(out);
    free(cmd);
    return ok;
}
