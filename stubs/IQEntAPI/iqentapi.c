/*
 * Stand-in for IQEntAPI.DLL, the IQ Retail back-office API, which is not on this machine. The
 * build compiles it into a shared library named IQEntAPI.DLL in the ERP install folder.
 *
 * It answers from files: the folder IQ_API_DATA (the start script defaults it to
 * stubs/IQEntAPI/data) holds one subfolder per company number (IQ_Company_Number). A request's
 * answer is the stored document named after the request's element, e.g. IQ_API_Request_Stock.xml;
 * an XML_Filter on Stock_Code keeps only that stock item. A submitted document is stored under
 * Submitted/ when its Debtor_Account is a debtor on file. Return code 0 means success; any other
 * code comes with an error document. Every answer is handed out with malloc, its length through
 * the length argument, and freed by IQ_API_Free_PChar.
 */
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

/* Keeps the <Stock> items of the document whose Stock_Code is code. */
static char *filter_stock(const char *document, const char *code)
{
    char *filtered = malloc(strlen(document) + 1);
    const char *first = strstr(document, "<Stock>");
    const char *rest = first ? first : document + strlen(document);
    size_t length = rest - document;
    memcpy(filtered, document, length);
    while (first)
    {
        const char *end = strstr(first, "</Stock>");
        if (!end)
            break;
        end += strlen("</Stock>");
        char *item = malloc(end - first + 1);
        memcpy(item, first, end - first);
        item[end - first] = '\0';
        char *stockCode = element_text(item, "Stock_Code");
        if (stockCode && strcmp(stockCode, code) == 0)
        {
            memcpy(filtered + length, first, end - first);
            length += end - first;
        }
        free(stockCode);
        free(item);
        rest = end;
        first = strstr(end, "<Stock>");
    }
    strcpy(filtered + length, rest);
    return filtered;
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
        char *filtered = filter_stock(document, code ? code : "");
        free(document);
        document = filtered;
        free(code);
    }
    free(filter);
    answer(document, result, resultLength);
    free(document);
    return 0;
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
REQUEST(IQ_API_Request_GenericSQL)
SUBMIT(IQ_API_Submit_Document_Sales_Order)
SUBMIT(IQ_API_Submit_Document_Quote)
