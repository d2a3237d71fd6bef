/*
 * Runs a console check of the client: it authenticates, uploads one local file twice, completes a
 * share, and prints the share URL, id and the file names from the share details. On failure it
 * prints the client's error code and message, and each step runs only if the previous one returned
 * true.
 */
using System;
using System.Collections.Generic;
using ElnoZa;

namespace TestApi
{
    class Program
    {
        static void Main(string[] args)
        {
            // With any count other than four, it prints a message and exits before the client is
            // created.
            if (args.Length != 4)
            {
                Console.WriteLine("Invalid number of parms");
                return;
            }

            ElnoZa.WelderixClient c = new ElnoZa.WelderixClient();
            String localFilePath = args[3];
            // Splitting on both separators takes the last segment, so "C:\pics/a.jpg" gives
            // "a.jpg"; a path ending in a separator gives an empty name.
            String[] fileParts = localFilePath.Split('\\', '/');
            String fileName = fileParts[fileParts.Length - 1];

            if (c.Authenticate(args[0], args[1]))
            {
                c.ShareUpload(args[2], args[3], fileName);
                // Uploads the same local file again under a fixed name that contains spaces.
                c.ShareUpload(args[2], args[3], "picture with spaces.jpg");

                ElnoZa.WelderixShareEvent e = new ElnoZa.WelderixShareEvent();
                // These share limits are passed as strings, not numbers.
                e.ExpireDays = "10";
                e.DownloadLimit = "5";
                e.SharePassword = "abcde";
                e.Comment = "Here is a commment for you";
                if (c.ShareComplete(e))
                {
                    Console.WriteLine(e.ShareUrl);
                    Console.WriteLine(e.ShareId);
                    if (c.ShareDetails(e.ShareId))
                    {
                        // The details are read only after ShareDetails has returned true for the
                        // new share id.
                        List<ElnoZa.ShareDetails> s = c.GetShareDetails();
                        if (s.Count > 0)
                        {
                            foreach (ShareDetails detail in s)
                            {
                                Console.WriteLine("FileName = " + detail.FileName);
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Share failed error code = " + c.GetErrorCode());
                    Console.WriteLine("Share failed error msg = " + c.GetErrorMessage());
                    return;
                }
            }
            else
            {
                Console.WriteLine("Auth failed error code = " + c.GetErrorCode());
                Console.WriteLine("Auth failed error msg = " + c.GetErrorMessage());
            }

        }
    }
}
