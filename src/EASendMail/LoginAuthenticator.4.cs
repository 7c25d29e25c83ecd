/*
 * Sends the user name and then the password, each Base64 encoded from the system default code page
 * and wrapped in the same format. zpdlumrq only stores the credentials and returns the opening
 * command. The server's response text is never read, and a third prompt throws
 * SmtpServerException.
 */
using System;
using System.Text;

namespace EASendMail {
	internal class LoginAuthenticator : zbbyqmnb {
    private string userName = "";
    private string userPassword = "";
    private bool userSent = false;
    private bool passwordSent = false;

    public string zpdlumrq(string name, string password) {
      userName = name;
      userPassword = password;
      return bbyqmos.zjpcvcwr(21975);
    }

    public void zpdlumrr() {
    }

    /// <summary>
    /// The reply depends only on how many prompts came before: the first call returns the name, the
    /// second the password.
    /// </summary>
    public string zpdlumrs(string response) {
      if(userSent == false) {
        byte[] name = System.Text.Encoding.Default.GetBytes(userName);
        userSent = true;
        return String.Format(bbyqmos.zjpcvcwr(21692), Convert.ToBase64String(name));
      }
      else if(passwordSent == false) {
        byte[] agr = System.Text.Encoding.Default.GetBytes(userPassword);
        passwordSent = true;
        return String.Format(bbyqmos.zjpcvcwr(21692), Convert.ToBase64String(agr));
      }
      else {
        throw new SmtpServerException(bbyqmos.zjpcvcwr(21678), bbyqmos.zjpcvcwr(21674));
      }
    }
	}
}
