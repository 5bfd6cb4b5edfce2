/*
 * Sends one email whose settings and text come from a Windows-1250 text file named mail.txt in a
 * working folder, then reports the outcome to the caller through files in that folder. Main takes
 * the folder from the first argument, or a fixed path if none is given. It reads the
 * fixed-position lines of mail.txt into locals and passes them to Send, which builds and sends the
 * message and returns an empty string on success or the exception text on failure. Main then
 * writes mail.out from that result, and appends failures to mail.log.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.IO;

namespace MailsC
{
    class Program
    {
        /// <summary>
        /// The folder is joined to file names by plain concatenation, so it must end with a path
        /// separator. If mail.dbg exists in the folder, each reporting path waits for Enter before
        /// going on.
        /// </summary>
        static void Main(string[] args)
        {
            string folder = "";
            string smtpuser = "";
            string smtppass = "";
            int smtpport = 0;
            string smtphost = "";
            string odkogo = "";
            string dokogo = "";
            string Temat = "";
            string Body = "";
            string NIP = "";
            string Plik = "";
            bool ssl = false;

            string Input = "";
            int lineNumber = 0;
            try
            {
                string res = "";
                try
                {
                    folder = args[0];
                    // Stray quotes left in the argument would otherwise break every later path.
                    folder = folder.Replace("\"", "");
                }
                catch (Exception e)
                {
                    folder = @"C:\Program Files (x86)\Vendor\";
                    string razem = "Brak parametrów," + e.ToString();
                    Console.WriteLine(razem);
                    using (StreamWriter outputFile = File.AppendText(folder + "mail.log"))
                    {
                        outputFile.WriteLine(System.DateTime.Now.ToString() + " " + razem);
                    }
                    if (System.IO.File.Exists(folder + "mail.dbg")) { Console.ReadLine(); }
                }
                Console.WriteLine(folder);
                if (System.IO.File.Exists(folder + "mail.dbg")) { Console.ReadLine(); }
                // The old mail.out is removed before anything runs. If mail.txt is missing, or
                // reading it throws, no new mail.out is written.
                if (System.IO.File.Exists(folder + "mail.out")) { System.IO.File.Delete(folder + "mail.out"); }

                //Read file
                if (System.IO.File.Exists(folder + "mail.txt"))
                {
                    // The file is read as Windows-1250, so other encodings give garbled non-ASCII
                    // text.
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(folder + "mail.txt", System.Text.Encoding.GetEncoding("Windows-1250")))
                    {
                        while (sr.Peek() != -1)
                        {
                            lineNumber++;
                            Input = sr.ReadLine();
                            if (lineNumber != 3) { Console.WriteLine(Input); }
                            switch (lineNumber)
                            {
                                case 1:
                                    // The first line's content is read but discarded; this branch
                                    // only clears Body.
                                    Body = "";
                                    break;
                                case 2:
                                    smtpuser = Input;
                                    break;
                                case 3:
                                    smtppass = Input;
                                    break;
                                case 4:
                                    // A non-numeric port throws here and ends in the outer catch,
                                    // which logs the error and sends nothing.
                                    smtpport = int.Parse(Input);
                                    break;
                                case 5:
                                    smtphost = Input;
                                    break;
                                case 6:
                                    odkogo = Input;
                                    break;
                                case 7:
                                    dokogo = Input;
                                    break;
                                case 8:
                                    Temat = Input;
                                    break;
                                case 9:
                                    NIP = Input;
                                    break;
                                case 10:
                                    Plik = Input;
                                    break;
                                case 11:
                                    // Only the exact text "1" turns SSL on; "true", " 1" or an
                                    // empty line leave it off.
                                    ssl = Input == "1" ? true : false;
                                    break;
                                default: //tekst wiadomości
                                    // Every line from the twelfth on is appended with CRLF, so
                                    // lines "Hi" and "Bye" give "Hi\r\nBye\r\n". If the file has
                                    // eleven lines or fewer, the body is empty.
                                    Body = Body + Input + "\r\n";
                                    break;
                            }
                        }
                        sr.Close();
                    }

                    res = Send(smtpuser, smtppass, smtpport, smtphost, odkogo, dokogo, Temat, Body, NIP, Plik, ssl);
                    Console.WriteLine("ok:" + res);
                    // Send returns an empty string only on success. In that case mail.out holds a
                    // single empty line; otherwise it holds the prefix and the error text.
                    if (res == "")
                    {
                        using (StreamWriter output = File.AppendText(folder + "mail.out"))
                        {
                            output.WriteLine("");
                        }
                    }
                    else
                    {
                        if (File.Exists(folder + "mail.dbg")) { Console.ReadLine(); }
                        using (StreamWriter output = File.AppendText(folder + "mail.out"))
                        {
                            output.WriteLine(((char)2) + "5Błąd:" + res);
                        }
                    }
                }
                else
                {
                    string razem = "brak pliku:" + folder + "mail.txt";
                    Console.WriteLine(razem);
                    using (StreamWriter outputFile = File.AppendText(folder + "mail.log"))
                    {
                        outputFile.WriteLine(System.DateTime.Now.ToString() + " " + razem);
                    }
                    if (System.IO.File.Exists(folder + "mail.dbg")) { Console.ReadLine(); }
                }
            }
            catch (Exception e)
            {
                // A failure of the append itself inside this catch is not handled and escapes
                // Main.
                string razem = "Bład:" + e.ToString();
                Console.WriteLine(razem);
                using (StreamWriter outputFile = File.AppendText(folder + "mail.log"))
                {
                    outputFile.WriteLine(System.DateTime.Now.ToString() + " " + razem);
                }
                if (System.IO.File.Exists(folder + "mail.dbg")) { Console.ReadLine(); }
            }
        }
        /// <summary>
        /// Every exception from building or sending the message is caught and returned as text, so
        /// this method never throws to its caller. The result is an empty string on success and the
        /// exception's full ToString on failure.
        /// </summary>
        private static string Send(string smtpuser, string smtppass, int smtpport, string smtphost, string odkogo, string dokogo, string Temat, string Body, string NIP, string Plik, bool ssl)
        {
            try
            {
                using (SmtpClient p_SMTPClient = new SmtpClient())
                using (MailMessage p_MailMessage = new MailMessage())
                // Mono's MailMessage.Dispose leaves the attachment files open, so they are disposed too.
                using (p_MailMessage.Attachments)
                {
                    p_SMTPClient.Credentials = new NetworkCredential(smtpuser, smtppass);
                    p_SMTPClient.Port = smtpport;
                    p_SMTPClient.Host = smtphost;
                    p_MailMessage.From = new MailAddress(odkogo);

                    string[] result = dokogo.Split(new string[] { ";" }, StringSplitOptions.None);
                    for (long a = 0; a < result.Length; a++)
                    {
                        if (result[a] != "")
                        {
                            Console.WriteLine("mail:" + result[a]);
                            p_MailMessage.To.Add(result[a]);
                        }
                    }
                
                    // Attachments are file paths in the same semicolon format. A missing file
                    // throws when its Attachment is created, before anything is sent.
                    result = Plik.Split(new string[] { ";" }, StringSplitOptions.None);
                    for (long a = 0; a < result.Length; a++)
                    {
                        if (result[a] != "")
                        {
                            Console.WriteLine("plik:" + result[a]);
                            p_MailMessage.Attachments.Add(new Attachment(result[a]));
                        }
                    }
                    Console.WriteLine("Wysyłam:" + Temat);

                    p_MailMessage.SubjectEncoding = System.Text.Encoding.GetEncoding("UTF-8");
                    p_MailMessage.Subject = Temat;
                    // The body is sent as HTML, so the CRLF line breaks added by Main do not show
                    // as line breaks in most mail readers.
                    p_MailMessage.IsBodyHtml = true;
                    p_MailMessage.BodyEncoding = System.Text.Encoding.GetEncoding("UTF-8");
                    p_MailMessage.Body = Body;

                    p_SMTPClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    p_SMTPClient.EnableSsl = ssl;

                    // This call blocks until the server accepts the message or the send fails.
                    p_SMTPClient.Send(p_MailMessage);
                    Console.WriteLine("Wysłałem:" + Temat);
                    return "";
                }
            }
            catch (Exception exSmtp)
            {
                return (exSmtp.ToString());
            }
        }
    }
}
