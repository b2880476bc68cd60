/*
 * Recognises the PDF signature sub-filter names that this program treats as electronic seal
 * formats.
 */
namespace TalmeVio
{
    class SESealManager
    {
        public SESealManager()
        {
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and null or any other name gives false.
        /// </summary>
        public static bool IsSESealSubFilter(string filter)
        {
            if(filter == "GM.eSeal")
            {
                return true;
            }
            else if(filter == "GM.sm2seal")
            {
                return true;
            }
            else if(filter == "GM.sm2seal.detached")
            {
                return true;
            } 
            else
            {
                return false;
            }
        }
    }
}
