/*
 * Writes the main form's control, error and release lists as CSV files, plus one XML file per Lean
 * entry, into the folder named by the current settings. Each public output method returns when its
 * list is null or empty or the folder setting is empty. It creates the folder if needed, showing a
 * message and stopping if that fails, and names the file by prefix plus a millisecond timestamp.
 * It then writes the file and clears the list. Text is ASCII unless the language is "ja", which
 * uses Shift_JIS; only the control log catches write errors, while error and release log failures
 * propagate to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace NorvaDor
{
    // 制御ログ・エラーログクラス
		
    internal class Logger
    {
        private main pForm;

        public Logger(main form)
        {
            pForm = form;
        }

        public void ControlLogOutput()
        {
            if (pForm.Control == null)
            {
                return;
            }
            // The control log also depends on the ControlLog switch in the settings.
            if(!pForm.S.ControlLog || pForm.Control.Count == 0 || pForm.S.current.ErrorLogFolder == "")
            {
                return;
            }

            if(!Directory.Exists(pForm.S.current.ErrorLogFolder))
            {
                try
                {
                    Directory.CreateDirectory(pForm.S.current.ErrorLogFolder);
                }
                catch
                {
                    MSGBOX.Show(
                        pForm.LC.get_massage("ディレクトリの作成に失敗しました。") + "\r\n" +
                        pForm.LC.get_massage("出力は中止されました。"),
                        pForm.Text,
                        MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice),
                        pForm
                        );
                    return;
                }
            }

            // ファイル名生成
            string filename = "ControlLog-" + DateTime.Now.ToString("yyMMdd-HHmmssfff") + ".csv";
            // The backslash is appended to the stored folder setting itself, so it persists for
            // later outputs. The empty check above guarantees that Length - 1 is a valid index.
            if (pForm.S.current.ErrorLogFolder.Substring(pForm.S.current.ErrorLogFolder.Length - 1, 1) != @"\")
            {
                pForm.S.current.ErrorLogFolder += @"\";
            }
            filename = pForm.S.current.ErrorLogFolder + filename;

            // When CtrlLog failed, the list is kept and nothing more is written.
            if (!CtrlLog(filename)) return;
            pForm.Control.Clear();

            // LKリーク記録出力
            foreach (Lean lean in pForm.LEAN)
            {
                lean.SaveAsXML(
                    pForm.S.current.ErrorLogFolder + @"Book-" + lean.B.direction +
                    "-" + DateTime.Now.ToString("yyMMdd-HHmmssfff") + ".xml"
                    );
            }

        }

        // 制御ログ出力
        private bool CtrlLog(string Filename)
        {
            // Returning false on null or empty input makes the caller keep the list and skip the
            // XML output.
            if (pForm.Control == null)
            {
                return false;
            }
            if(pForm.Control.Count == 0 || Filename == "")
            {
                return false;
            }
            Stream fOStream = null;
            try
            {
                fOStream = new FileStream(Filename, FileMode.Create);
                StreamWriter fOWriter;
                // ASCII output turns any non-ASCII character in translated text into '?'.
                if (pForm.LC.current_language != "ja")
                {
                    // エンコードを ASCII に変更
                    fOWriter = new StreamWriter(fOStream, Encoding.ASCII);
                }
                else
                {
                    fOWriter = new StreamWriter(fOStream, Encoding.GetEncoding("Shift_JIS"));
                }
                fOWriter.WriteLine(
                    "\"" + pForm.myname(0) + " " + pForm.myname(1) + " " + pForm.LC.get_massage("制御ログ") + "\"");

                // The whole 19-column heading is translated as one message. The rows below write
                // values in the same column order.
                fOWriter.WriteLine(pForm.LC.get_massage(
                    "時刻,X開始,Y開始,X終了,Y終了,X方向,X距離,X時間,X補正,XBL,X指令,X結果,Y方向,Y距離,Y時間,Y補正,YBL,Y指令,Y結果"
                ));

                controllog ctrl;
                for (int i = 0; i < pForm.Control.Count; i++)
                {
                    ctrl = (controllog)pForm.Control[i];
                    // Each row holds the time to milliseconds and the start and end points. These
                    // are followed by seven X-axis fields and seven Y-axis fields.
                    fOWriter.WriteLine(
                        "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18}",
                        ctrl.at.ToString("yyyy/MM/dd HH:mm:ss.fff"), ctrl.from.x, ctrl.from.y,
                        ctrl.to.x, ctrl.to.y,
                        ctrl.Xaxis.direction, ctrl.Xaxis.distance, ctrl.Xaxis.time, ctrl.Xaxis.vfactor, ctrl.Xaxis.backlash,
                        ctrl.Xaxis.commandtime, ctrl.Xaxis.resulte,
                        ctrl.Yaxis.direction, ctrl.Yaxis.distance, ctrl.Yaxis.time, ctrl.Yaxis.vfactor, ctrl.Yaxis.backlash,
                        ctrl.Yaxis.commandtime, ctrl.Yaxis.resulte);
                }
                fOWriter.Close();
                fOStream.Close();
                return true;
            }
            catch
            {
                // The stream is closed and a message shown. Returning false tells the caller not
                // to clear the list.
                if (fOStream != null) fOStream.Close();
                MSGBOX.Show(
                    pForm.LC.get_massage("制御ログ") + "\r\n" +
                    pForm.LC.get_massage("出力は中止されました。"),
                    pForm.Text,
                    MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice),
                    pForm
                    );
                return false;
            }
        }


        public void ErrorLogOutput()
        {
            if (pForm.Errors == null)
            {
                return;
            }
            if(pForm.Errors.Count == 0 || pForm.S.current.ErrorLogFolder == "")
            {
                return;
            }

            if(!Directory.Exists(pForm.S.current.ErrorLogFolder))
            {
                try
                {
                    Directory.CreateDirectory(pForm.S.current.ErrorLogFolder);
                }
                catch
                {
                    MSGBOX.Show(
                        pForm.LC.get_massage("ディレクトリの作成に失敗しました。") + "\r\n" +
                        pForm.LC.get_massage("出力は中止されました。"),
                        pForm.Text,
                        MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice),
                        pForm
                        );
                    return;
                }
            }

            // ファイル名生成
            string filename = "ErrorLog-" + DateTime.Now.ToString("yyMMdd-HHmmssfff") + ".csv";
            if (pForm.S.current.ErrorLogFolder.Substring(pForm.S.current.ErrorLogFolder.Length - 1, 1) != @"\")
            {
                pForm.S.current.ErrorLogFolder += @"\";
            }
            filename = pForm.S.current.ErrorLogFolder + filename;

            // ErrorLog catches nothing, so a file error is thrown to the caller and the list is
            // not cleared.
            ErrorLog(filename);
            pForm.Errors.Clear();

        }

        /// <summary>
        /// Public, so the error list can also be written to a chosen file. It neither creates
        /// folders nor clears the list.
        /// </summary>
        public void ErrorLog(string Filename)
        {
            if (pForm.Errors == null)
            {
                return;
            }
            if(pForm.Errors.Count == 0 || Filename == "")
            {
                return;
            }

            // The stream opens outside the try, so a failure to create the file propagates without
            // reaching finally. Once the stream is open, finally always closes it.
            Stream fOStream = new FileStream(Filename, FileMode.Create);
            try
            {
                StreamWriter fOWriter;
                if (pForm.LC.current_language != "ja")
                {
                    // エンコードを ASCII に変更
                    fOWriter = new StreamWriter(fOStream, Encoding.ASCII);
                }
                else
                {
                    fOWriter = new StreamWriter(fOStream, Encoding.GetEncoding("Shift_JIS"));
                }

                // The first line records the capture context: the video device name, the
                // resolution in quotes such as "640 X 480", and whether moving average or sample
                // values were used. It ends with the status legend.
                fOWriter.WriteLine(
                    "VideoDevice,\"" + pForm.S.current.VIDEOname + "\"," +
                    pForm.LC.get_massage("解像度") + "," +
                    "\"" +
                    pForm.video.DScap.videoWidth.ToString() + " X " +
                    pForm.video.DScap.videoHeight.ToString() +
                    "\"," +
                    ((pForm.S.current.UseAverage) ? pForm.LC.get_massage("移動平均使用") : pForm.LC.get_massage("サンプル値使用")) + "," +
                    pForm.LC.get_massage("状態凡例 0:手動,1:自動,2:シャターON,3:シャターOFF")
                );

                fOWriter.WriteLine(pForm.LC.get_massage("順,時刻,X誤差,Y誤差,温度,状態"));
                int i;
                errorlog er;
                for (i = 0; i < pForm.Errors.Count; i++)
                {
                    er = (errorlog)pForm.Errors[i];
                    // The first column is the zero-based index in the list. Entries added by
                    // Locus.draw carry the plotted x, y offsets as the errors.
                    fOWriter.WriteLine(
                        "{0},{1},{2},{3},{4},{5}",
                        i,
                        er.pos.t.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                        er.pos.p.x, er.pos.p.y,
                        er.temp,
                        er.status
                    );
                }
                fOWriter.Close();
            }
            finally
            {
                fOStream.Close();
            }
        }

        public void ReleasesOutput()
        {
            if(pForm.Releases == null)
            {
                return;
            }
            if(pForm.Releases.Count == 0 || pForm.S.current.ErrorLogFolder == "")
            {
                return;
            }
            if(!Directory.Exists(pForm.S.current.ErrorLogFolder))
            {
                try
                {
                    Directory.CreateDirectory(pForm.S.current.ErrorLogFolder);
                }
                catch
                {
                    MSGBOX.Show(
                        pForm.LC.get_massage("ディレクトリの作成に失敗しました。") + "\r\n" +
                        pForm.LC.get_massage("出力は中止されました。"),
                        pForm.Text,
                        MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice),
                        pForm
                        );
                    return;

                }
            }

            // ファイル名生成
            string filename = "ReleaseLog-" + DateTime.Now.ToString("yyMMdd-HHmmssfff") + ".csv";
            if (pForm.S.current.ErrorLogFolder.Substring(pForm.S.current.ErrorLogFolder.Length - 1, 1) != @"\")
            {
                pForm.S.current.ErrorLogFolder += @"\";
            }
            filename = pForm.S.current.ErrorLogFolder + filename;

            // As with the error log, a write failure propagates and the list is kept.
            ReleaseLog(filename);
            pForm.Releases.Clear();


        }

        private void ReleaseLog(string Filename)
        {
            if(pForm.Releases == null)
            {
                return;
            }
            
            if(pForm.Releases.Count == 0 || Filename == "")
            {
                return;
            }

            Stream fOStream = new FileStream(Filename, FileMode.Create);
            try
            {
                StreamWriter fOWriter;
                if (pForm.LC.current_language != "ja")
                {
                    // エンコードを ASCII に変更
                    fOWriter = new StreamWriter(fOStream, Encoding.ASCII);
                }
                else
                {
                    fOWriter = new StreamWriter(fOStream, Encoding.GetEncoding("Shift_JIS"));
                }
                fOWriter.WriteLine(pForm.LC.get_massage(
                        "繰返,シーン,ショット,開始時刻,終了時刻,露出時間,開始温度,終了温度"
                    )
                );
                for (int i = 0; i < pForm.Releases.Count; i++)
                {
                    releaselog rel;
                    rel = (releaselog)pForm.Releases[i];
                    // Times are written to whole seconds. The period is raised by 0.05 before
                    // rounding with the "0" format, so 12.47 becomes 12.52 and is written as 13,
                    // while 12.40 gives 12.
                    fOWriter.WriteLine(
                        "{0},{1},{2},{3},{4},{5},{6},{7}",
                        rel.turn, rel.scene, rel.shot,
                        rel.open.ToString("yyyy/MM/dd HH:mm:ss"), 
                        rel.close.ToString("yyyy/MM/dd HH:mm:ss"),
                        (rel.period + 0.05).ToString("0"),
                        rel.opentemp,
                        rel.closetemp
                       );
                }
                fOWriter.Close();
            }
            finally
            {
                fOStream.Close();
            }
        }
    }
}
