/*
 * Declares MimeHeaderCodecHelper, an empty class with only a parameterless constructor.
 */
namespace EASendMail
{
    class MimeHeaderCodecHelper
    {

        public MimeHeaderCodecHelper()
        { }
    }
}
