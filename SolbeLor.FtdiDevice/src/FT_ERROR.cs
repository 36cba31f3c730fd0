/*
 * Integer error codes for the device layer, where zero means no error.
 */
namespace SolbeLor.FtdiDevice;

enum FT_ERROR : int
{
    FT_NO_ERROR = 0,
    FT_INCORRECT_DEVICE = 1,
    FT_INVALID_BITMODE = 2,
    FT_BUFFER_SIZE = 3
}
