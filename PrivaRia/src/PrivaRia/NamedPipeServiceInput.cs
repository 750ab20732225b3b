/*
 * Serves OCR requests over a per-user named pipe. Each message is UTF-8 JSON with a uuid and image
 * bytes. ProcessImage decodes the image and runs it through the Windows OCR engine, and
 * SendOcrText returns the words and their boxes as JSON through NamedPipeServiceOutput. The
 * constructor blocks in InitInput until a client connects, then picks an English recognizer
 * language if one is installed. ReadFromPipe is the long-running loop; on a disconnect or any
 * error it rebuilds the pipe and waits again. The static ocrEngine and lang are shared by all
 * instances, and every new input connection clears NamedPipeServiceOutput.initOutputPipe so the
 * output side reconnects as well.
 */
using PrivaRia.models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using GarleVik.Utils;

namespace PrivaRia
{
    public class NamedPipeServiceInput
    {
        /// <summary>
        /// Replaced on every reconnect: ReadFromPipe closes and disposes it, and InitInput assigns
        /// a fresh server stream.
        /// </summary>
        public NamedPipeServerStream inputPipe;
        /// <summary>
        /// Chunk size for pipe reads; any read shorter than this is taken as the end of a message.
        /// </summary>
        private int BUFFOR_SIZE = 4096;
        private string inputPipeName = "InputOcr_";
        /// <summary>
        /// Stays "default" unless an en-GB or en-US recognizer is installed; it is consulted only
        /// when the engine is first created.
        /// </summary>
        private static string lang = "default";
        /// <summary>
        /// Created lazily by the first ProcessImage call that reaches it, then reused by every
        /// later request; if creation yields null it is tried again on the next call.
        /// </summary>
        private static OcrEngine ocrEngine;
        /// <summary>
        /// Error marker sent when no content or no words were recognized.
        /// </summary>
        private static string NO_DATA = "no-data";

        public NamedPipeServiceInput()
        {
            // Hashing the user name gives each Windows user a separate pipe name, so instances for
            // different users do not collide.
            String userNameHash = StringUtils.Sha256Hash(Environment.UserName ?? "");
            inputPipeName = "InputOcr_" + userNameHash;
            // Blocks until a client connects, so the language scan below only runs after the first
            // connection.
            InitInput();

            //Afficher la liste des langues disponibles.
            foreach (Language language in OcrEngine.AvailableRecognizerLanguages)
            {
                PrivaRiaLogger.Info("Languages " + language.LanguageTag);
                // Each matching tag overwrites lang, so the last en-GB or en-US entry in the list
                // wins. For example, if en-GB is listed before en-US, lang ends up as en-US.
                if (language.LanguageTag.Contains("en-GB") || language.LanguageTag.Contains("en-US"))
                {
                    lang = language.LanguageTag;
                }
            }

        }

        private void InitInput()
        {
            Console.WriteLine("Waiting for connection input pipe "+ inputPipeName);
            // Allows up to five server instances under this pipe name.
            inputPipe = new NamedPipeServerStream(inputPipeName, PipeDirection.InOut, 5);
            while (true)
            {
                try
                {
                    if (inputPipe == null)
                    {
                        inputPipe = new NamedPipeServerStream(inputPipeName, PipeDirection.InOut, 5);
                    }
                    inputPipe.WaitForConnection();
                    // Clearing the shared flag makes NamedPipeServiceOutput.start build a new
                    // output pipe and wait for its client, pairing each input connection with a
                    // fresh output connection.
                    NamedPipeServiceOutput.initOutputPipe = false;
                    break;
                }
                catch (IOException e)
                {
                    // On failure the stream is disposed and rebuilt after two seconds; this loop
                    // only exits once a client connects.
                    Thread.Sleep(2000);
                    inputPipe?.Dispose();
                    inputPipe = null;
                    continue;
                }

            }

            Console.WriteLine("Connected Input pipe");
        }

        /// <summary>
        /// Debug routine that runs every file in a fixed folder through ProcessImage. For each
        /// image it writes a PNG with numbered green boxes around the recognized words and a text
        /// file listing each box's text and coordinates.
        /// </summary>
        public static async Task ProcessForDebug()
        {
            string folderPath = "c:\\ocr\\";

            // Dossier pour enregistrer les images traitées
            string outputDirectory = "c:\\ocr\\output\\";

            // Assurez-vous que le dossier output existe
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // Obtenez tous les fichiers dans le dossier
            string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly);

            // Parcourez et traitez chaque image
            foreach (var imagePath in files)
            {
                try
                {
                    byte[] imageBytesDebug = File.ReadAllBytes(imagePath);



                    // Each file gets a fresh GUID as its uuid, since there is no caller to match
                    // replies against.
                    OcrContent ocrContent = await ProcessImage(Guid.NewGuid().ToString(),imageBytesDebug);

                    // Si le traitement echoue on continu 
                    if (!string.IsNullOrEmpty(ocrContent.error))
                    {
                        Console.WriteLine("Error processing " + imagePath + ": " + ocrContent.error);
                        continue;
                    }

                    // Chemin vers l'image de sortie
                    string outputImageFilePath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(imagePath) + "_output.png");
                    // Chemin vers le fichier texte de sortie
                    string outputTextFilePath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(imagePath) + "_output.txt");

                    using (StreamWriter textWriter = new StreamWriter(outputTextFilePath))
                    {
                        // The image is loaded again from disk; drawing changes only this in-memory
                        // bitmap, which is then saved under the output name.
                        using (Bitmap originalImage = new Bitmap(imagePath))
                        {
                            using (Graphics graphics = Graphics.FromImage(originalImage))
                            {
                                using Font font = new Font("Arial", 5, FontStyle.Bold); // Police pour les numéros
                                using SolidBrush brush = new SolidBrush(Color.Red); // Couleur des numéros
                                using StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

                                int boxNumber = 1;

                                // Parcourir chaque zone reconnue et dessiner un rectangle autour
                                foreach (var word in ocrContent.words)
                                {
                                    BoundingBox boundingBox = word.bbox;
                                    // Créer un rectangle à partir des coordonnées
                                    Rectangle rect = new Rectangle((int)boundingBox.left, (int)boundingBox.top, (int)boundingBox.width, (int)boundingBox.height);

                                    // Dessiner le rectangle avec une bordure verte
                                    using (Pen pen = new Pen(Color.Green, 2)) // Bordure verte d'épaisseur 2 pixels
                                    {
                                        graphics.DrawRectangle(pen, rect);
                                    }

                                    // Dessiner le numéro du rectangle à l'intérieur
                                    RectangleF textRect = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
                                    // The box number is centred inside the word's rectangle by the
                                    // StringFormat above.
                                    graphics.DrawString(boxNumber.ToString(), font, brush, textRect, format);

                                    // Enregistrer le texte, les coordonnées et le numéro dans le fichier texte
                                    await textWriter.WriteLineAsync($"Box {boxNumber}: Text = \"{word.text}\", Coordinates = [Left: {boundingBox.left}, Top: {boundingBox.top}, Width: {boundingBox.width}, Height: {boundingBox.height}]");

                                    if(word.text.Contains("S199937"))
                                    {

                                        Console.WriteLine("We have S199937");

                                    }
                                    boxNumber++;
                                }

                                // Enregistrer l'image finale avec les rectangles et les numéros dessinés
                                originalImage.Save(outputImageFilePath, ImageFormat.Png);
                            }
                        }
                    }

                    Console.WriteLine($"Processed and saved: {imagePath}");
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the loop moves on to the next file.
                    Console.WriteLine($"Error processing file {imagePath}: {ex.Message}");
                }
            }

        }

        /// <summary>
        /// Endless service loop, run on its own task from Program. Each pass reads one message,
        /// deserializes it, runs OCR and sends the reply, so requests are handled strictly one at a
        /// time.
        /// </summary>
        public void ReadFromPipe()
        {
            PrivaRiaLogger.Info("Start Read bytes from input Pipe");
            while (true)
            {
                try
                {
                    if (inputPipe.IsConnected)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            byte[] buffer = new byte[BUFFOR_SIZE];
                            int bytesRead;
                            // A short read ends the message. For example, a 10000-byte message
                            // read as 4096, 4096 and 1808 bytes stops after the third read.
                            while ((bytesRead = inputPipe.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                memoryStream.Write(buffer, 0, bytesRead);
                                if (bytesRead < BUFFOR_SIZE)
                                {
                                    break;
                                }
                            }

                            byte[] allBytes = memoryStream.ToArray();
                            string jsonString = Encoding.UTF8.GetString(allBytes);

                            PrivaRiaLogger.Info("Read  bytes from the pipe " + jsonString.Length);
                            // Newtonsoft reads the byte[] data property from a base64 string in
                            // the JSON.
                            OcrInputData input = JsonConvert.DeserializeObject<OcrInputData>(jsonString);
                            // Any exception from decoding, deserializing or reading input lands in
                            // the catch below, which drops the pipe and waits for a new client.
                            Task<OcrContent> task = ProcessImage(input.uuid,input.data);
                            
                            // Reading task.Result blocks this thread until the OCR finishes, which
                            // keeps replies in request order.
                            PrivaRiaLogger.Info("Print result uuid: "+ input.uuid+" from OCR  " + task.Result);
                            SendOcrText(task.Result);
                        }
                    }
                    else
                    {
                        // On a lost client the stream is released and InitInput blocks until the
                        // next client connects; the sleep runs only after that.
                        inputPipe.Close();
                        inputPipe.Dispose();
                        InitInput();
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception e)
                {
                    PrivaRiaLogger.Info("Exception: " + e.Message);
                    inputPipe.Close();
                    inputPipe.Dispose();
                    InitInput();
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Normalises the result before sending. A null result becomes a new reply with a fresh
        /// uuid and the NO_DATA error. An empty word list keeps its uuid but gets NO_DATA. A null
        /// word list, as on a ProcessImage error, keeps the error already set.
        /// </summary>
        private void SendOcrText(OcrContent ocrContent)
        {
            if (ocrContent == null)
            {
                ocrContent = new OcrContent();
                ocrContent.uuid = Guid.NewGuid().ToString();
                ocrContent.error = NO_DATA;

            }
            if (ocrContent.words != null && ocrContent.words.Count == 0)
            {
               ocrContent.error = NO_DATA;
            }

            String text = JsonConvert.SerializeObject(ocrContent);

            PrivaRiaLogger.Info(text);
            // The reply is dropped inside Send if the output pipe is not connected.
            NamedPipeServiceOutput.Send(text);
        }

        /// <summary>
        /// Never throws: every failure is reported in the error field, with words left null. The
        /// bytes are copied into an in-memory WinRT stream, decoded to a SoftwareBitmap,
        /// recognized, and flattened into a word list.
        /// </summary>
        private static async Task<OcrContent> ProcessImage(string uuid,byte[] imageBytes)
        {

            OcrContent ocrContent = new OcrContent();
            ocrContent.uuid = uuid;
            try
            {

                // Create a stream and write the bytes to it
                using (var stream = new InMemoryRandomAccessStream())
                {
                    using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                    {
                        // Write image bytes to the stream
                        writer.WriteBytes(imageBytes);
                        // StoreAsync commits the bytes to the stream before the decoder reads from
                        // it.
                        await writer.StoreAsync();
                    }

                    // BitmapDecoder detects the image format from the data, so undecodable bytes
                    // fail here, before any engine is created.
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    using SoftwareBitmap softwareBitmap = await decoder.GetSoftwareBitmapAsync();

                    if (ocrEngine == null)
                    {
                        PrivaRiaLogger.Info("Init OCR engine");
                        if (!lang.Contains("default"))
                        {
                            try
                            {
                                // The catch handles an exception such as one from an invalid tag;
                                // a null return from TryCreateFromLanguage is not retried here and
                                // falls through to the null check below.
                                ocrEngine = OcrEngine.TryCreateFromLanguage(new Language(lang));
                            }
                            catch
                            {
                                ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
                            }

                        }
                        else
                        {
                            ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
                        }
                        if (ocrEngine != null)
                        {
                            PrivaRiaLogger.Info("Created OCR engine with language: " + ocrEngine.RecognizerLanguage.DisplayName + ", " + ocrEngine.RecognizerLanguage.LanguageTag);
                        }
                    }

                    // With no engine the request fails, and because ocrEngine stays null, creation
                    // is tried again on the next request.
                    if (ocrEngine == null)
                    {
                        PrivaRiaLogger.Info("OCR engine initialization failed.");
                        ocrContent.error = "OCR engine initialization failed.";
                        return ocrContent;
                    }

                    OcrResult ocrResult = await ocrEngine.RecognizeAsync(softwareBitmap);

                    List<WordWithBoundingBox> wordWithBoundingBoxes = new List<WordWithBoundingBox>();

                    // Words from all lines are flattened into one list in line order, so line
                    // grouping is not kept in the reply.
                    foreach (var line in ocrResult.Lines)
                    {
                        foreach (var word in line.Words)
                        {

                            wordWithBoundingBoxes.Add(new WordWithBoundingBox(word));
                        }
                    }

                    ocrContent.words = wordWithBoundingBoxes;
                }
            }
            catch (Exception ex)
            {
                PrivaRiaLogger.Info("An error occurred: " + ex.Message);
                // The exception message is passed back to the client in the error field.
                ocrContent.error = "An error occurred: " + ex.Message;
            }
            return ocrContent;
        }
    }
}
