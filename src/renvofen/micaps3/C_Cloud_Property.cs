/*
 * Holds the cloud-image display and monitoring settings shown in a property grid, where the
 * Category, Description and ReadOnly attributes group and label each entry. The constructor fills
 * most settings from cloud.ini under the directory stored in GlobalRes.DeployModual. If no
 * directory is registered, the field initializers stay in effect. Most properties pass values
 * straight through, but 显示方法 clamps on read and 透明度 clamps on write.
 */
using System;
using System.ComponentModel;



namespace renvofen.micaps3
{
   

public class C_Cloud_Property:C_ChartBase_Property
{
        private string appVersion;
        private string palFile="I-01.PAL";
        public string palPath;

        //设置
        private int displayAccurate;//精度 
        private int displayMethod;//显示方法
        private float analysisInterval;//分析参数 
        /// <summary>
        /// Default of 1 is only ever changed through the 参数调试 property, because the constructor
        /// never reads it.
        /// </summary>
        private float inteLines=1;
        private float interAngles=1;
        private float minlon;
        private float minlat;
        private float maxlon;
        private float maxlat;

        /// <summary>
        /// Opacity in the 0 to 255 range, starting fully opaque.
        /// </summary>
        private int transpert=255;

        
        
        

        private int disMinValue;

	private int productID;

        public C_Cloud_Property()
        {
            appVersion = "云图数据分析显示 版本1.0"; 
            string strXmlValue = "error";
	        // A failed lookup leaves the out value null, so it is reset to the "error" marker that
	        // the next check tests.
	        if(!GlobalRes.DeployModual.TryGetValue("RENVOFEN_MICAPS_CLOUD", out strXmlValue)) strXmlValue = "error";
	        if(strXmlValue == "error")
	        {
		        // Returning here leaves palPath null and every setting at its field initializer.
		        return ;
	        }
	        IniFile Df=new IniFile(strXmlValue+"\\cloud.ini");
	        // The palette folder path ends with a backslash.
	        palPath=strXmlValue+"\\pal\\";
	        // Each value goes through Convert, so an empty or non-numeric entry throws and the
	        // constructor stops partway, leaving later settings at their defaults.
	        this.displayAccurate=Convert.ToInt32(Df.ReadString("设置","精度",""));
	        this.displayMethod=Convert.ToInt32(Df.ReadString("设置","显示方法",""));
	        this.monitorProduct=Convert.ToInt32(Df.ReadString("监视","监视产品",""));
              
           // Convert.ToBoolean accepts only "True" or "False" in any letter case.
           this.displayMonitor=Convert.ToBoolean(Df.ReadString("监视","监视状态",""));
	this.monitorValue=Convert.ToSingle(Df.ReadString("监视","监视值",""));
	        this.autoRefreashFile=Convert.ToBoolean(Df.ReadString("监视","自动更新",""));
	        string time=Df.ReadString("监视","更新间隔","");
	        this.autoRefreashFileTime=Convert.ToInt32(time);
        }
        /// <summary>
        /// ReadOnly(true) only stops editing in the property grid, and the public setter still
        /// works from code.
        /// </summary>
        [Category("设置"), Description("云图显示版本"), ReadOnly(true)]
        public string 版本
        {
            get { return appVersion; }
            set { appVersion = value; }
        }
        [Category("设置"), Description("参数调试"),ReadOnly(true)]
        public float 参数调试
        {
            get { return inteLines; }
            set { inteLines = value; }
        }
        [Category("设置"), Description("角度调试"), ReadOnly(true)]
        public float 角度调试
        {
            get { return interAngles; }
            set { interAngles = value; }
        }

        [Category("设置"),Description("云图调色板")]
        public string 调色板
        {
            get { return palFile; }
            set { palFile = value; }
        }

	    [Category("设置"),Description("精度调整")]
	    public int 精度
	    { 
	        get{ return displayAccurate; }
	        set{ displayAccurate=value; 
		}
	    }
	    [Category("设置"),Description("显示方法调整")]
	    public int 显示方法
        {
            get
            {
                // The getter writes the clamped value back, so reading changes the stored field;
                // for example, 5 is stored and returned as 2, and -1 becomes 0.
                if (displayMethod < 0)
                {
                    displayMethod = 0;
                }
                else if (displayMethod > 2)
                {
                    displayMethod = 2;
                }
                return displayMethod;
            }
            set { displayMethod=value; }
        }

	        [Category("设置"),ReadOnly(true),Description("分析调试")]
        public float 分析调试
        {
            get { return analysisInterval; }
            set { analysisInterval = value; }
        }

        
        [Category("设置"), Description("最小经度")]
        public float 最小经度
        {
            get { return minlon; }
            set { minlon = value; }
        }
        [Category("设置"), Description("最小纬度")]
        public float 最小纬度
        {
            get { return minlat; }
            set { minlat = value; }
        }
        [Category("设置"), Description("最大经度")]
        public float 最大经度
        {
            get { return maxlon; }
            set { maxlon = value; }
        }
        [Category("设置"), Description("最大纬度")]
        public float 最大纬度
        {
            get { return maxlat; }
            set { maxlat = value; }
        }
        [Category("设置"), Description("透明度")]
        public int 透明度
        {
            get { return transpert; }
		    set
		    { 
                // The value is assigned first and then bounded, so 300 is stored as 255, -5 as 0,
                // and 128 unchanged.
                transpert = value;
                if (value > 255) transpert = 255;
                if (value < 0) transpert = 0;
		    }
        }
        [Category("设置"), Description("显示最小值")]
        public int 显示最小值
        {
            get { return disMinValue; }
            set { disMinValue = value; }
        }

	[Category("设置"),ReadOnly(true),Description("产品编号")]
        public int 产品编号
        {
            get { return productID; }
            set { productID = value; }
        }


	/// <summary>
	/// Field initializers run before the constructor body, so these defaults are in place before
	/// cloud.ini overrides them.
	/// </summary>
	private int monitorProduct=5;
	private bool displayMonitor=false;
	private float monitorValue=10.0f;
	[Category("监视"), Description("监视产品")]
        public int 监视产品
        {
            get { return monitorProduct; }
            set { monitorProduct = value; }
        }
	[Category("监视"), Description("监视显示")]
        public bool 监视显示
        {
            get { return displayMonitor; }
            set { displayMonitor = value; }
        }
	[Category("监视"), Description("监视数值")]
        public float 监视数值
        {
            get { return monitorValue; }
            set { monitorValue = value; }
        }

	private bool autoRefreashFile=true;
	/// <summary>
	/// Default of 10 applies when cloud.ini is not loaded; otherwise the 更新间隔 entry replaces it.
	/// </summary>
	private int autoRefreashFileTime=10;
	[Category("监视"), Description("自动更新")]
        public bool 自动更新
        {
            get { return autoRefreashFile; }
            set { autoRefreashFile = value; }
        }
	[Category("监视"), Description("更新时间")]
        public int 更新时间
        {
            get { return autoRefreashFileTime; }
            set { autoRefreashFileTime = value; }
        }

    }
}
