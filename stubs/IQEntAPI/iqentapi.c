/*
 * Stand-in for IQEntAPI.DLL, the IQ Retail back-office API, which is not on this machine. The
 * build compiles it into a shared library named IQEntAPI.DLL in the ERP install folder.
 *
 * It answers from files: the folder IQ_API_DATA (the start script defaults it to
 * stubs/IQEntAPI/data) holds one subfolder per company number (IQ_Company_Number). A request's
 * answer is the stored document named after the request's element, e.g. IQ_API_Request_Stock.xml;
 * an XML_Filter on Stock_Code keeps only that stock item, and a Text_Filter "INVDATE > 'date'"
 * only the invoices dated after it. IQ_API_Request_GenericSQL runs its IQ_SQL_Text with SQLite on
 * an in-memory database loaded from the company's IQ.sql, a RECORD per result row. A submitted
 * document is stored under Submitted/ when its Debtor_Account is a debtor on file. Return code 0
 * means success; any other code comes with an error document. Every answer is handed out with
 * malloc, its length through the length argument, and freed by IQ_API_Free_PChar.
 */
#include <sqlite3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static int answer(const char *text, char **result, int *resultLength)
{
    *resultLength = (int)strlen(text);
    *result = malloc(*resultLength + 1);
    memcpy(*result, text, *resultLength + 1);
    return 0;
}

static int fail(int code, const char *message, const char *detail, char **result, int *resultLength)
{
    char text[1024];
    snprintf(text, sizeof text, "<IQ_API_Result><IQ_API_Error><IQ_Error_Code>%d</IQ_Error_Code>"
             "<IQ_Error_Message>%s%s</IQ_Error_Message></IQ_API_Error></IQ_API_Result>", code, message, detail ? detail : "");
    answer(text, result, resultLength);
    return code;
}

/* The text of the first <tag>...</tag> at or after from, or NULL; the caller frees it. */
static char *element_text(const char *from, const char *tag)
{
    char open[128], close[128];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *start = strstr(from, open);
    if (!start)
        return NULL;
    start += strlen(open);
    const char *end = strstr(start, close);
    if (!end)
        return NULL;
    char *text = malloc(end - start + 1);
    memcpy(text, start, end - start);
    text[end - start] = '\0';
    return text;
}

/* The name of the request element, the first child of IQ_API. */
static char *request_name(const char *request)
{
    const char *start = strstr(request, "<IQ_API>");
    if (!start || !(start = strchr(start + 1, '<')))
        return NULL;
    start++;
    size_t length = strcspn(start, " />");
    char *name = malloc(length + 1);
    memcpy(name, start, length);
    name[length] = '\0';
    return name;
}

static char *read_file(const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    char *text = malloc(size + 1);
    size_t read = fread(text, 1, size, file);
    text[read] = '\0';
    fclose(file);
    return text;
}

/* The company's data folder into folder, or 0 when the company has none. */
static int company_folder(const char *request, char *folder, size_t size)
{
    const char *root = getenv("IQ_API_DATA");
    char *company = element_text(request, "IQ_Company_Number");
    struct stat info;
    int found = company && *company && !strchr(company, '/')
        && snprintf(folder, size, "%s/%s", root && *root ? root : ".", company) < (int)size
        && stat(folder, &info) == 0 && S_ISDIR(info.st_mode);
    free(company);
    return found;
}

/* Keeps the <item> elements of the document whose field equals operand, or with after set, sorts
 * after it. */
static char *filter_items(const char *document, const char *item, const char *field, const char *operand, int after)
{
    char open[128], close[128];
    snprintf(open, sizeof open, "<%s>", item);
    snprintf(close, sizeof close, "</%s>", item);
    char *filtered = malloc(strlen(document) + 1);
    const char *first = strstr(document, open);
    const char *rest = first ? first : document + strlen(document);
    size_t length = rest - document;
    memcpy(filtered, document, length);
    while (first)
    {
        const char *end = strstr(first, close);
        if (!end)
            break;
        end += strlen(close);
        char *text = malloc(end - first + 1);
        memcpy(text, first, end - first);
        text[end - first] = '\0';
        char *value = element_text(text, field);
        if (value && (after ? strcmp(value, operand) > 0 : strcmp(value, operand) == 0))
        {
            memcpy(filtered + length, first, end - first);
            length += end - first;
        }
        free(value);
        free(text);
        rest = end;
        first = strstr(end, open);
    }
    strcpy(filtered + length, rest);
    return filtered;
}

/* Replaces the XML entities of a request's text with their characters, in place. */
static void unescape(char *text)
{
    static const char *entities[][2] = { { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" }, { "&amp;", "&" } };
    char *to = text;
    while (*text)
    {
        size_t i = 0;
        while (i < 5 && strncmp(text, entities[i][0], strlen(entities[i][0])) != 0)
            i++;
        if (i < 5)
        {
            *to++ = entities[i][1][0];
            text += strlen(entities[i][0]);
        }
        else
            *to++ = *text++;
    }
    *to = '\0';
}

/* Writes text to out with the characters that XML reserves escaped. */
static void put_escaped(FILE *out, const char *text)
{
    for (; *text; text++)
    {
        switch (*text)
        {
        case '<': fputs("&lt;", out); break;
        case '>': fputs("&gt;", out); break;
        case '&': fputs("&amp;", out); break;
        case '"': fputs("&quot;", out); break;
        default: fputc(*text, out);
        }
    }
}

static int request(const char *aParam, char **result, int *resultLength)
{
    char folder[4096], path[4200];
    if (!company_folder(aParam, folder, sizeof folder))
        return fail(1, "Invalid company number", NULL, result, resultLength);
    char *name = request_name(aParam);
    snprintf(path, sizeof path, "%s/%s.xml", folder, name ? name : "");
    char *document = read_file(path);
    if (!document)
    {
        int code = fail(2, "No data for request ", name, result, resultLength);
        free(name);
        return code;
    }
    free(name);

    char *filter = element_text(aParam, "XML_Filter");
    if (filter && strstr(filter, "<Attribute>Stock_Code</Attribute>") && strstr(filter, "<Operator>opEquals</Operator>"))
    {
        char *code = element_text(filter, "Operand_Value");
        char *filtered = filter_items(document, "Stock", "Stock_Code", code ? code : "", 0);
        free(document);
        document = filtered;
        free(code);
    }
    free(filter);
    char date[11];
    filter = element_text(aParam, "Text_Filter");
    if (filter)
        unescape(filter);
    if (filter && sscanf(filter, "INVDATE > '%10[0-9-]'", date) == 1)
    {
        char *filtered = filter_items(document, "Invoice", "Document_Date", date, 1);
        free(document);
        document = filtered;
    }
    free(filter);
    answer(document, result, resultLength);
    free(document);
    return 0;
}

/* Runs the request's IQ_SQL_Text on the company's tables, IQ.sql loaded into an in-memory
 * database: a <RECORD><FIELDS column="value" .../></RECORD> per row. */
static int generic_sql(const char *aParam, char **result, int *resultLength)
{
    char folder[4096], path[4200];
    if (!company_folder(aParam, folder, sizeof folder))
        return fail(1, "Invalid company number", NULL, result, resultLength);
    snprintf(path, sizeof path, "%s/IQ.sql", folder);
    char *script = read_file(path);
    if (!script)
        return fail(2, "No data for request ", "IQ_API_Request_GenericSQL", result, resultLength);
    char *sql = element_text(aParam, "IQ_SQL_Text");
    if (sql)
        unescape(sql);

    sqlite3 *db;
    sqlite3_stmt *statement = NULL;
    char *text = NULL;
    size_t length = 0;
    FILE *out = open_memstream(&text, &length);
    fputs("<IQ_API_Result><IQ_API_Result_Data><IQ_Root_XML><RECORDS>", out);
    sqlite3_open(":memory:", &db);
    int status = sqlite3_exec(db, script, NULL, NULL, NULL);
    if (status == SQLITE_OK)
        status = sqlite3_prepare_v2(db, sql ? sql : "", -1, &statement, NULL);
    if (status == SQLITE_OK)
        while ((status = sqlite3_step(statement)) == SQLITE_ROW)
        {
            fputs("<RECORD><FIELDS", out);
            for (int column = 0; column < sqlite3_column_count(statement); column++)
            {
                const unsigned char *value = sqlite3_column_text(statement, column);
                fprintf(out, " %s=\"", sqlite3_column_name(statement, column));
                put_escaped(out, value ? (const char *)value : "");
                fputc('"', out);
            }
            fputs("/></RECORD>", out);
        }
    fputs("</RECORDS></IQ_Root_XML></IQ_API_Result_Data></IQ_API_Result>", out);
    fclose(out);
    int code = 0;
    if (status == SQLITE_DONE)
        answer(text, result, resultLength);
    else
    {
        free(text);
        out = open_memstream(&text, &length);
        put_escaped(out, sqlite3_errmsg(db));
        fclose(out);
        code = fail(6, "SQL error: ", text, result, resultLength);
    }
    free(text);
    sqlite3_finalize(statement);
    sqlite3_close(db);
    free(sql);
    free(script);
    return code;
}

static int submit(const char *aParam, char **result, int *resultLength)
{
    char folder[4096], path[4200], text[256];
    if (!company_folder(aParam, folder, sizeof folder))
        return fail(1, "Invalid company number", NULL, result, resultLength);

    char *debtor = element_text(aParam, "Debtor_Account");
    if (!debtor || !*debtor)
    {
        free(debtor);
        return fail(3, "Document has no Debtor_Account", NULL, result, resultLength);
    }
    snprintf(path, sizeof path, "%s/IQ_API_Request_Debtor.xml", folder);
    char *debtors = read_file(path);
    snprintf(text, sizeof text, "<Debtor_Account>%s</Debtor_Account>", debtor);
    if (!debtors || !strstr(debtors, text))
    {
        int code = fail(4, "Debtor account not found: ", debtor, result, resultLength);
        free(debtors);
        free(debtor);
        return code;
    }
    free(debtors);
    free(debtor);

    char *name = request_name(aParam);
    snprintf(path, sizeof path, "%s/Submitted", folder);
    mkdir(path, 0777);
    int number = 1;
    FILE *file;
    for (;; number++)
    {
        snprintf(path, sizeof path, "%s/Submitted/%s-%d.xml", folder, name ? name : "", number);
        if (!(file = fopen(path, "r")))
            break;
        fclose(file);
    }
    free(name);
    if (!(file = fopen(path, "wb")))
        return fail(5, "Could not store the document", NULL, result, resultLength);
    fputs(aParam, file);
    fclose(file);
    snprintf(text, sizeof text, "<IQ_API_Result><IQ_API_Result_Data><Document_Number>%d</Document_Number></IQ_API_Result_Data></IQ_API_Result>", number);
    return answer(text, result, resultLength);
}

void IQ_API_Test_Int(int aValue)
{
    (void)aValue;
}

void IQ_API_Test_PChar(const char *aParam, int aParam_Length, char **aResult, int *aResultLength)
{
    (void)aParam_Length;
    answer(aParam, aResult, aResultLength);
}

void IQ_API_Free_PChar(char *aChar)
{
    free(aChar);
}

#define REQUEST(function) \
    int function(const char *aParam, int aParamLength, char **aResult, int *aResultLength) \
    { (void)aParamLength; return request(aParam, aResult, aResultLength); }
#define SUBMIT(function) \
    int function(const char *aParam, int aParamLength, char **aResult, int *aResultLength) \
    { (void)aParamLength; return submit(aParam, aResult, aResultLength); }

REQUEST(IQ_API_Request_Stock_Attributes)
REQUEST(IQ_API_Request_Debtor_Attributes)
REQUEST(IQ_API_Request_Document_Sales_Order)
REQUEST(IQ_API_Request_Document_Invoice)
REQUEST(IQ_API_Request_Stock_ContractPricing)
REQUEST(IQ_API_Request_Stock_ContractPricing_Itemized)
SUBMIT(IQ_API_Submit_Document_Sales_Order)
SUBMIT(IQ_API_Submit_Document_Quote)

int IQ_API_Request_GenericSQL(const char *aParam, int aParamLength, char **aResult, int *aResultLength)
{
    (void)aParamLength;
    return generic_sql(aParam, aResult, aResultLength);
}
