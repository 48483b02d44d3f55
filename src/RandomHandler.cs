/*
 * Produces random text codes and CAPTCHA-style images. RandomNum, RandomCode and GetRandomString
 * draw their characters from RandomNumberGenerator. GetVerifyCode and VerifyCodeToBase64 render a
 * code onto a small GDI+ bitmap with noise and return it as PNG bytes or a data URI.
 * VerifyCodeToBase64 relies on the private DrawLine and DrawPoint helpers and the shared static
 * Fonts list. The two Get…Array methods build fixed sequences of zero-padded numbered labels.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;

namespace TALVARIO.Util;
public class RandomHandler
{
    //随机数位数
    public static string RandomNum(int n)
    {
        string[] strArr = "0,1,2,3,4,5,6,7,8,9".Split(',');
        string vcodeNum = "";
        int temp = -1;
        for (int i = 1; i < n + 1; i++)
        {
            // Whenever a digit equals the one before it, the whole code is regenerated from
            // scratch by recursion. The result therefore never has two equal adjacent digits, for
            // example "1213" but never "1123".
            int t = RandomNumberGenerator.GetInt32(10);
            if (temp != -1 && temp == t)
            {
                return RandomNum(n);
            }
            temp = t;

            vcodeNum += strArr[t];
        }
        return vcodeNum;
    }
    /// <summary>
    /// 生成随机验证码
    /// </summary>
    /// <param name="length">随机字符串长度</param>
    /// <returns></returns>
    public static string RandomCode(int length)
    {
        string strCode = string.Empty;
        // The pool holds 27 characters. Each of the length picks is uniform over that pool.
        char[] arr = { '2', '3', '4', '5', '6', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'R', 'S', 'T', 'W', 'X', 'Y' };
        for (int i = 0; i < length; i++)
        {
            strCode += arr[RandomNumberGenerator.GetInt32(arr.Length)];
        }
        return strCode;
    }




    ///<summary>
    /// 创建随机字符串
    ///</summary>
    /// <param name="length">字符串长度</param>
    /// <param name="useNum">是否可用数字</param>
    /// <param name="useLow">是否可用小写字母</param>
    /// <param name="useUpp">是否可用大写字母</param>
    /// <param name="useSpe">是否可用特殊字符</param>
    /// <param name="custom">是否自定义字符集</param>
    /// <returns></returns>
    public static string GetRandomString(int length, bool useNum, bool useLow, bool useUpp, bool useSpe, string custom)
    {
        // The pool is custom plus the enabled sets, and a null custom just contributes nothing.
        // The pool needs at least one character, because GetInt32(0, 0) rejects an empty range. A
        // length of 0 returns null, not an empty string.
        string s = null, str = custom;
        if (useNum == true) { str += "0123456789"; }
        if (useLow == true) { str += "abcdefghijklmnopqrstuvwxyz"; }
        if (useUpp == true) { str += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"; }
        if (useSpe == true) { str += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"; }
        for (int i = 0; i < length; i++)
        {
            s += str.Substring(RandomNumberGenerator.GetInt32(0, str.Length), 1);
        }
        return s;
    }

    #region 验证码
    /// <summary>
    /// 生成验证码
    /// </summary>
    /// <param name="key"></param>
    /// <param name="chkCode"></param>
    public static byte[] GetVerifyCode(string key, ref string chkCode)
    {
        int iAngle = 40; 				//变形角度 
        int iWidth = 80;
        int iHeight = 30;
        int iCoordinateX = 14;         //坐标X
        int iCoordinateY = 14;
        int iFontSize = 16;

        Color[] colors = new Color[] { Color.Black, Color.Red, Color.Green, Color.Orange, Color.Brown, Color.DarkBlue, Color.DarkCyan, Color.Purple };
        string[] fonts = new string[] { "Times New Roman" };

        ///文字排版
        StringFormat format = new StringFormat(StringFormatFlags.NoClip);
        format.Alignment = StringAlignment.Center;
        format.LineAlignment = StringAlignment.Center;
        char[] chars = {'1','2','3','4','5','6','7','8','9',
                                       'a','b','d','e','f','h','k','m','n','r','x','y',
                                       'A','B','C','D','E','F','G','H','J','K','L','M','N','P','R','S','T','W','X','Y'}; //随机字符串

        // System.Random is used only for the noise, colours and angles. The code characters
        // themselves come from RandomNumberGenerator.
        Random rnd = new Random();
        // chkCode is appended to, not replaced, so any text it holds on entry is kept and drawn
        // along with the four new characters.
        for (int i = 0; i < 4; i++) //生成4个数字或字母,这种方法生成的验证颜色时有时无,验证难度大
            chkCode += chars[RandomNumberGenerator.GetInt32(chars.Length)];

        Bitmap bmp = new Bitmap(iWidth, iHeight); //图像值
        Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.White); //清空背景色

        for (int i = 0; i < 10; i++) //10个干扰点
        {
            int x = rnd.Next(0, iWidth);
            int y = rnd.Next(0, iHeight);
            Color dotclr = colors[rnd.Next(colors.Length)];
            using Pen pen = new Pen(dotclr);
            g.DrawRectangle(pen, x, y, 1, 1);
        }

        for (int i = 0; i < 4; i++) //4根干扰线
        {
            int x1 = rnd.Next(iWidth); //起点X坐标
            int y1 = rnd.Next(iHeight); //起点Y坐标
            int x2 = rnd.Next(iWidth); //终点X坐标
            int y2 = rnd.Next(iHeight); //终点Y坐标
            Color clr = colors[rnd.Next(colors.Length)]; //随机颜色
            using Pen pen = new Pen(clr);
            g.DrawLine(pen, x1, y1, x2, y2);
        }

        //把文字绘制图片上
        for (int i = 0; i < chkCode.Length; i++)
        {
            string fnt = fonts[rnd.Next(fonts.Length)]; //获取随机字体
            using Font font = new Font(fnt, iFontSize); //定义字体
            Color clr = colors[rnd.Next(colors.Length)]; //随机颜色
            Point dot = new Point(iCoordinateX, iCoordinateY);  //定义坐标
            // Angles fall in -40 to 39 degrees, since Next's upper bound is exclusive.
            float angle = rnd.Next(-iAngle, iAngle); //随机角度	
            // Rotate and counter-rotate cancel each other, so the net move per character is
            // (14,14) then (1,-14), which is 15 pixels to the right. Four characters land at x =
            // 14, 29, 44 and 59 on the 80-pixel-wide image.
            g.TranslateTransform(dot.X, dot.Y);  //移动光标到指定位置
            g.RotateTransform(angle);
            using SolidBrush brush = new SolidBrush(clr);
            g.DrawString(chkCode[i].ToString(), font, brush, 5, 0, format);
            g.RotateTransform(-angle);
            g.TranslateTransform(1, -dot.Y);  //移动光标到指定位置,每个字符紧凑显示
        }

        MemoryStream ms = new MemoryStream();
        // If saving fails, null is returned. The finally block disposes the Graphics and Bitmap on
        // both paths.
        try
        {
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            g.Dispose();
            bmp.Dispose();
        }
    }


    /// <summary>
    /// 获取以指定前缀字符串开头的两位连续编号字符串数组
    /// </summary>
    /// <param name="prefix">字符串前缀</param>
    /// <returns></returns>
    public static string[] GetHundredArray(string prefix = "")
    {
        // The array has 99 entries, 1 through 99, padded to two digits. For example, prefix "A"
        // gives "A01" up to "A99".
        string[] arrays = new string[99];
        for (int i = 1; i < 100; i++)
        {
            arrays[i - 1] = prefix + i.ToString("00");
        }

        return arrays;
    }


    /// <summary>
    /// 获取以指定前缀字符串开头的三位连续编号字符串数组
    /// </summary>
    /// <param name="prefix">字符串前缀</param>
    /// <returns></returns>
    public static string[] GetThousandArray(string prefix = "")
    {
        // The array has 999 entries, "001" through "999", each after the prefix.
        string[] arrays = new string[999];
        for (int i = 1; i < 1000; i++)
        {
            arrays[i - 1] = prefix + i.ToString("000");
        }

        return arrays;
    }


    /// <summary>
    /// 将验证码转换为Base64字符串
    /// </summary>
    /// <param name="verifyCode"></param>
    /// <returns></returns>
    public static string VerifyCodeToBase64(string verifyCode)
    {
        // Each character gets 22 pixels plus a 6-pixel margin, so a 4-character code gives a 94×38
        // bitmap.
        int width = verifyCode.Length * 22;
        Random random = new Random();

        //创建验证码image  
        using Bitmap bitmap = new Bitmap(width + 6, 38);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);

        //绘制干扰线
        DrawLine(graphics, bitmap, random);

        //绘制矩形
        using (Pen border = new Pen(Color.LightGray, 1))
            graphics.DrawRectangle(border, 0, 0, bitmap.Width - 1, bitmap.Height - 1);

        //在验证码图片上依次绘制验证码的每个字符  
        for (int i = 0; i < verifyCode.Length; ++i)
        {
            //对字符施行扭曲变换  
            using Matrix matrix = new Matrix();
            // The horizontal shear falls in -0.25 to 0.049 and the vertical shear in -0.05 to
            // 0.049. Assigning Transform replaces the previous matrix, so the distortion doesn't
            // build up across characters.
            matrix.Shear(random.Next(0, 300) / 1000F - 0.25F, random.Next(0, 100) / 1000F - 0.05F);
            graphics.Transform = matrix;

            //绘制字符  
            string word = verifyCode.Substring(i, 1);

            var fc = Color.FromArgb(255, random.Next(0, 256), random.Next(0, 256), random.Next(0, 256));
            var fc2 = Color.FromArgb(255, random.Next(0, 256), random.Next(0, 256), random.Next(0, 256));
            using LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, bitmap.Width, bitmap.Height), fc, fc2, 1.2f, true);

            // Characters step 21 pixels apart with 0–2 pixels of horizontal jitter and a top
            // offset of 1–13. Font sizes run from 14 to 17.
            Point point = new Point(i * 21 + 1 + random.Next(3), 1 + random.Next(13));

            using Font font = new Font(Fonts[random.Next(Fonts.Length)], random.Next(14, 18), FontStyle.Bold);

            graphics.DrawString(word, font, brush, point);
        }

        //绘制噪点  
        DrawPoint(bitmap, random);

        MemoryStream memoryStream = new MemoryStream();
        bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);

        var p = Convert.ToBase64String(memoryStream.ToArray());
        // The PNG bytes are wrapped as a data URI that can be used directly as an image source.
        return string.Format("data:image/png;base64,{0}", p);

    }

    /// <summary>  
    /// 绘制干扰线  
    /// </summary>  
    /// <param name="gfc"></param>  
    /// <param name="img"></param>  
    /// <param name="ran"></param>  
    private static void DrawLine(Graphics gfc, Bitmap img, Random ran)
    {
        for (int i = 0; i < 10; i++)
        {
            // Unlike the text colours, the lines also get a random alpha, so some are faint or
            // invisible.
            Color clr = Color.FromArgb(ran.Next(0, 256), ran.Next(0, 256), ran.Next(0, 256), ran.Next(0, 256));
            int x1 = ran.Next(img.Width);
            int y1 = ran.Next(img.Height);
            int x2 = ran.Next(img.Width);
            int y2 = ran.Next(img.Height);
            using Pen pen = new Pen(clr);
            gfc.DrawLine(pen, x1, y1, x2, y2);
        }
    }

    /// <summary>  
    /// 绘制噪点  
    /// </summary>  
    /// <param name="img"></param>  
    /// <param name="ran"></param>  
    private static void DrawPoint(Bitmap img, Random ran)
    {
        for (int i = 0; i < 30; i++)
        {
            int x = ran.Next(img.Width);
            int y = ran.Next(img.Height);
            // Random.Next() is never negative, so the packed ARGB value's alpha byte is at most
            // 127, and every noise pixel is at most half opaque.
            img.SetPixel(x, y, Color.FromArgb(ran.Next()));
        }
    }

    //用已有的字体库，微软的自带几种字体  
    static string[] Fonts = { "Helvetica", "Geneva", "sans-serif", "Verdana", "Times New Roman", "Courier New", "Arial" };
    #endregion
}
