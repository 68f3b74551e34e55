/*
 * Describes one cash register import format and renders a sample text of it: its name, delimiter,
 * date and time patterns, file extension and which columns are used. The parameterless constructor
 * fills defaults from the shared lookup tables and leaves the preview empty. The full constructor
 * sets every setting and then computes TypePreview with CalculatePreview. CalculatePreview returns
 * a fixed sample for a few named formats; otherwise it builds four sample rows from the enabled
 * columns. Clone gives a shallow copy.
 */
using System;
using System.Collections.Generic;

namespace Shared
{
    public class CashRegisterImportFormat : ICloneable
    {
        #region Fields and properties

        public string FormatName { get; set; }
        public string DelimetrType { get; set; }
        public string DateType { get; set; }
        public string TypePreview { get; set; }
        public string TimeType { get; set; }
        public string FileExtension { get; set; }
      
        /// <summary>
        /// Maps a column name to its enabled flag. Every enabled name must be a key of
        /// PreviewColumns, or CalculatePreview throws KeyNotFoundException.
        /// </summary>
        public XmlSerializableDictionary<string, bool> ColumnOrderNew = new XmlSerializableDictionary<string, bool>();
        
        public List<string> ColumnOrder = new List<string>();

        /// <summary>
        /// Holds a sample value per column. The date "2015/07/31", time "42573" and amount "111.11"
        /// act as placeholders that CalculatePreview swaps for pattern-based examples.
        /// </summary>
        private Dictionary<string, string> PreviewColumns = new Dictionary<string, string>
        {
            {"Name", "Kristiine"},
            {"Date", "2015/07/31"},
            {"Time", "42573"},
            {"Weekday", "5"},
            {"Hours", "11"},
            {"Rows", "5"},
            {"CheckValue", "111.11"}
        };
        #endregion

        //empty constructor
        public CashRegisterImportFormat()
        {
            FormatName = "";
            // These hold pattern values, not display keys: DateTypes["2015/12/20"] gives
            // "yyyy/MM/dd", TimeTypes gives "seconds" and FileExtensions gives "txt". An unknown
            // key throws.
            DelimetrType = CashRegistersImportFormatSettingsDictionary.DelimetrTypes["Comma(,)"];
            DateType = CashRegistersImportFormatSettingsDictionary.DateTypes["2015/12/20"];
            TimeType = CashRegistersImportFormatSettingsDictionary.TimeTypes["Seconds from 00:00:00"];
            FileExtension = CashRegistersImportFormatSettingsDictionary.FileExtensions["TXT"];
            // Unlike the other constructor, no preview is computed here.
            TypePreview = "";
            
            ColumnOrderNew = new XmlSerializableDictionary<string, bool>();
        }

        //constructor
        public CashRegisterImportFormat(string name, string delimetr, XmlSerializableDictionary<string, bool> columnsOrder, string dateType, string timeType, string fileExtension)
        {
            FormatName = name;
            DelimetrType = delimetr;
            ColumnOrderNew = columnsOrder;
            DateType = dateType;
            TimeType = timeType;
            FileExtension = fileExtension;
            // Runs last because CalculatePreview reads the name, delimiter, columns, date and time
            // settings assigned above.
            TypePreview = CalculatePreview();
            ColumnOrder = new List<string>();
        }

        public string CalculatePreview()
        {
            // These named formats get a fixed sample and ignore the column settings.
            if (FormatName == "Selrevik format")
                return "01,MAG-0001,25/02/2016 10:00,407.05\r\n02,MAG-0001,25/02/2016 10:00,5\r\n01,MAG-0001,25/02/2016 11:00,367.80\r\n02,MAG-0001,25/02/2016 11:00,5";
            if (FormatName == "Selrevik2017 format")
                return "01,MAG-0001,25/02/2017 10:00,407.05\r\n02,MAG-0001,25/02/2017 10:00,5\r\n03,MAG-0001,25/02/2017 10:00,9\r\n01,MAG-0001,25/02/2017 11:00,367.80\r\n02,MAG-0001,25/02/2017 11:00,5\r\n03,MAG-0001,25/02/2017 11:00,8";
            if (FormatName == "Datazone format")
                return "Sales office,Sales employee,Merchandise Category,Article,Date,Invcd. qty,Invcd. qty_2_,Net Sales,Net Sales_2_,Sales Pric,Sales Pric_2_,Discounts,Discounts_2_,Cost,Cost_2_\r\n8810 AFWJ Al Maktoom SR,00000000 00000000,WJUTAN003 REGALIA COLLECTION,T1163YM03 GENTS REGALIA BLACK DIAL GOLD BRACLET,20.06.2016,2,EA,375,AED,250,AED,-25,AED,137.5,AED\r\n8810 AFWJ Al Maktoom SR,00000000 00000000,WJUTAN003 REGALIA COLLECTION,T2540SM03 LADIES RAGA MOP DIAL ROSE STEEL BRACELET,03.06.2016,1,EA,320,AED,355,AED,-35,AED,195.25,AED\r\n8911 AFWJ Al Maktoom SR,00000000 00000000,WJUTAN003 REGALIA COLLECTION,T1618YL01 GENTS CLASSIQUE WHITE DIAL BROWN L.STRAP,09.06.2016,1,EA,276.5,AED,395,AED,-118.5,AED,217.25,AED";
            if (FormatName == "EIP format")
                return "000001     <I61>\r\n000002 < I61_KODAS_WW > MS0000880106 </ I61_KODAS_WW >\r\n000003 < I61_KODAS_KK > POS_MSN1 </ I61_KODAS_KK >\r\n000004 < I61_TIPAS > 1 </ I61_TIPAS > ";
            if (FormatName == "Tyco Retail")
                return
                    "Site,POS ctrlr,POS no.,Trn number,Article,GTIN,Cond. type,Trans.,Cond. no.,Date,Trn:SlsBUn,Trn:SlsBUn,SlsRtlTSls,SlsRtlTSls,Pri. red.S,Pri. red.S\r\nW011,00000,0000000002,001116090000195,W0674G4,WJ091661458262,PTMC,2001,000001,01.10.2016,1,00,EA,468,00,AED,0,00,AED\r\nW011,00000,0000000002,001116090000195,W0674G4,WJ091661458262,ZMK1,2001,000002,01.10.2016,0,00,EA,0,00,AED,282,00,AED\r\nW011,00000,0000000002,001116100000279,SGEH44P1,WJ4954628193155,PTCS,2001,000001,01.10.2016,1,00,EA,540,00,AED,0,00,AED";

            //generate other formats
            String result = string.Empty;

            foreach (KeyValuePair<string, bool> item in ColumnOrderNew)
            {
                // Each enabled value is followed by the delimiter, so result ends with one extra
                // delimiter.
                if (item.Value)
                    result += PreviewColumns[item.Key] + DelimetrType;
            }
            
            // With no enabled columns the preview is empty, which also keeps Remove below from
            // being called with -1.
            if (result == "")
            {
                return "";
            }

            // Removes the final character to cut the trailing delimiter, then turns the
            // placeholders into examples. "yyyy" is replaced before "yy", so with DateType
            // "yyyy/MM/dd" the date becomes "2015/12/20" rather than "1515/12/20", and with
            // TimeType "HH:mm:ss" the time becomes "12:30:45".
            String exampleString = result.Remove(result.Length - 1).Replace("2015/07/31", DateType).Replace("yyyy", "2015").Replace("yy", "15").Replace("dd", "20").Replace("MM", "12")
            .Replace("42573", TimeType).Replace("seconds", "45678").Replace("HHmmss", "123045").Replace("HH:mm:ss", "12:30:45").Replace("hh:mm:ss tt", "08:30:45 AM");
            // Rows two to four repeat the template with days 21, 22 and 23, other times and a new
            // amount each, while the first row keeps 111.11.
            exampleString += Environment.NewLine + result.Remove(result.Length - 1).Replace("2015/07/31", DateType).Replace("yyyy", "2015").Replace("yy", "15").Replace("dd", "21").Replace("MM", "12")
            .Replace("42573", TimeType).Replace("seconds", "32435").Replace("HHmmss", "203045").Replace("HH:mm:ss", "16:30:45").Replace("hh:mm:ss tt", "04:50:45 PM").Replace("111.11", "456.50");
            exampleString += Environment.NewLine + result.Remove(result.Length - 1).Replace("2015/07/31", DateType).Replace("yyyy", "2015").Replace("yy", "15").Replace("dd", "22").Replace("MM", "12")
            .Replace("42573", TimeType).Replace("seconds", "34567").Replace("HHmmss", "102530").Replace("HH:mm:ss", "10:25:30").Replace("hh:mm:ss tt", "10:20:10 AM").Replace("111.11", "5673.00");
            exampleString += Environment.NewLine + result.Remove(result.Length - 1).Replace("2015/07/31", DateType).Replace("yyyy", "2015").Replace("yy", "15").Replace("dd", "23").Replace("MM", "12")
            .Replace("42573", TimeType).Replace("seconds", "23456").Replace("HHmmss", "154005").Replace("HH:mm:ss", "15:40:05").Replace("hh:mm:ss tt", "09:10:50 AM").Replace("111.11", "1754.75");
            return exampleString;
        }

        #region ICloneable

        public object Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the ColumnOrder list, PreviewColumns
            // and the ColumnOrderNew collection with the original; editing a column through either
            // affects both.
            return MemberwiseClone();
        }

        #endregion       
    }
}
