/*
 * Integer result codes where 0 means success and each of 1 to 6 names one kind of failure.
 */
namespace Dyno
{   
    public static class RetCodes
    {
        public  const int RET__OK =0;
        public  const int RET__ERROR_NOT_SPECIFIED= 1;
        public  const int RET__ERROR_COM =  2;
        public  const int RET__ERROR_FW_READING= 3;
        public  const int RET__ERROR_FILE_LOADING= 4;
        public  const int RET__ERROR_PREPARE_CMD= 5;
        public  const int RET__ERROR_FLASH_UPDATING= 6;
    }

}
