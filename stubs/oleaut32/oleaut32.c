/* Stand-in for Windows' oleaut32.dll: OleCreatePropertyFrame, with which a filter's or a pin's property
   pages are shown. Windows' modal property frame is not rebuilt, as no window manager is (stubs/user32):
   the call refuses the arguments that Windows refuses and otherwise answers as when the user closes it. */
#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)

int OleCreatePropertyFrame(void *hwndOwner, int x, int y, const void *lpszCaption, int cObjects, void **ppUnk,
                           int cPages, const void *lpPageClsID, int lcid, int dwReserved, void *lpvReserved)
{
    if (cObjects < 1 || ppUnk == 0 || (cPages > 0 && lpPageClsID == 0))
    {
        return E_INVALIDARG;
    }
    return S_OK;
}
