/*
 * Command-line example that renders the three tray icons to PNG files in a given folder, then
 * builds a default configuration with mail enabled from the remaining arguments and prints the
 * results of a connection test and a test send. The icons are saved before any mail step, so they
 * are written even if the port argument fails to parse.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Alnoza.Warden;
using Alnoza.Warden.Ui;

/// <summary>
/// 示例: 桌面程序 3389warden.exe 调用本服务程序的方式 —— 托盘图标与"邮件告警"页的两个测试按钮。
/// 用法: IconsAndMail.exe &lt;图标输出目录&gt; &lt;SMTP 服务器&gt; &lt;端口&gt; &lt;收件人&gt;
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("用法: IconsAndMail.exe <图标输出目录> <SMTP 服务器> <端口> <收件人>");
            // Exit code 2 marks a usage error; otherwise the run returns 0 whatever the mail
            // results are.
            return 2;
        }

        Directory.CreateDirectory(args[0]);
        Save(IconFactory.Normal, Path.Combine(args[0], "normal.png"));
        Save(IconFactory.Alert, Path.Combine(args[0], "alert.png"));
        Save(IconFactory.Trial, Path.Combine(args[0], "trial.png"));

        GuardConfig config = GuardConfig.CreateDefault();
        config.Email.Enabled = true;
        config.Email.SmtpHost = args[1];
        // int.Parse throws on a non-numeric port, which ends the run after the icons are already
        // saved.
        config.Email.SmtpPort = int.Parse(args[2]);
        config.Email.ToText = args[3];

        Print("连接测试", EmailSender.TestConnection(config));
        string appliedMode;
        Print("发送测试邮件", EmailSender.SendTest(config, out appliedMode));
        // appliedMode can come back null and is then shown as a placeholder.
        Console.WriteLine("采用的方式: " + (appliedMode ?? "(无)"));
        return 0;
    }

    private static void Save(Icon icon, string path)
    {
        using (Bitmap bmp = icon.ToBitmap())
        {
            bmp.Save(path, ImageFormat.Png);
        }
        Console.WriteLine("已保存图标: " + path);
    }

    private static void Print(string title, MailResult result)
    {
        Console.WriteLine("【" + title + "】 Success=" + result.Success + " Error=" + result.Error);
        Console.WriteLine(result.Diagnostics);
    }
}
