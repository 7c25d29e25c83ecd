/*
 * Answers one server challenge from the stored user name and password. zymcynov records both and
 * returns a fixed opening command. zymcynox then decodes the base64 challenge and derives a digest
 * from the password bytes and the challenge with zexxurhl.zmhrdoey. It returns the base64 of the
 * formatted user and digest, and a second challenge raises SmtpServerException.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class zexxurgu : zexxurha
    {
    private string user = "";
    private string password = "";
    private bool completed = false;
    
    public string zymcynov(string userName, string userPassword)
    {

        user = userName;

        password = userPassword;

        return EASendMail.exxurir.zgmntffc(6492);
    }
    
    public void zymcynow()
    {
    }
    
    public string zymcynox(string response)
    {
        if (completed)
        {
            throw new SmtpServerException(EASendMail.exxurir.zgmntffc(6761), EASendMail.exxurir.zgmntffc(6765));
        }
        
        int index;
        index = response.IndexOf(EASendMail.exxurir.zgmntffc(6696));
        byte[] bytes = null;
        
        // If the separator is absent, IndexOf gives -1, so index + 1 is 0 and the whole response
        // is decoded.
        bytes = System.Convert.FromBase64String(response.Substring(index + 1).Trim());

        string digest;
        digest = zexxurhl.zmhrdoey(System.Text.Encoding.Default.GetBytes(password), bytes);
        string authString;
        authString = string.Format(EASendMail.exxurir.zgmntffc(7933), user, digest);
        completed = true;
        
        return string.Format(EASendMail.exxurir.zgmntffc(7898), System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(authString)));
        
    }
    
        public zexxurgu() { }
    }
}
