/* Stands in for Windows's wintrust.dll where .NET runs without Windows: WinVerifyTrust here has
   no trust provider and no certificate store to verify anything against, so it verifies nothing
   and answers TRUST_E_PROVIDER_UNKNOWN for every file. Nothing passes a check it could not make. */
#include <stdint.h>

#define TRUST_E_PROVIDER_UNKNOWN ((int32_t)0x800B0001)

int32_t WinVerifyTrust(void *window, void *action, void *data)
{
    (void)window;
    (void)action;
    (void)data;
    return TRUST_E_PROVIDER_UNKNOWN;
}
