using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using DevExpress.XtraReports.UI;
using PellaRen.Common.Properties;

namespace PellaRen.Common.Reports
{
    public class EnvironmentReport : DevExpress.XtraReports.UI.XtraReport
    {
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.XRPictureBox PellaRenLogo;
        private DevExpress.XtraReports.UI.XRPanel HeaderPanel;
        private DevExpress.XtraReports.UI.XRPictureBox CalvoMexLogo;
        private DevExpress.XtraReports.UI.XRPictureBox PersepectiveImage;
        private DevExpress.XtraReports.UI.XRLabel HeaderTitle;
        private DevExpress.XtraReports.UI.XRLabel FooterWebsite;
        private DevExpress.XtraReports.UI.XRPageInfo FooterPageNumber;
        private DevExpress.XtraReports.UI.XRPageInfo FooterDate;
        private DevExpress.XtraReports.UI.XRPanel BarLengthPanel;
        private DevExpress.XtraReports.UI.XRPanel MeasurementDetailPanel;
        private DevExpress.XtraReports.UI.XRLabel InputFramerate;
        private DevExpress.XtraReports.UI.XRLabel InputTrackerSpeed;
        private DevExpress.XtraReports.UI.XRLabel BarLengthText;
        private DevExpress.XtraReports.UI.XRPanel LightingPanel;
        private DevExpress.XtraReports.UI.XRLabel LightingText;
        private DevExpress.XtraReports.UI.XRPanel CameraTiltPanel;
        private DevExpress.XtraReports.UI.XRLabel CameraTiltText;
        private DevExpress.XtraReports.UI.XRPanel TrackerPanel;
        private DevExpress.XtraReports.UI.XRLabel TrackerText;
        private DevExpress.XtraReports.UI.XRPanel TrackerSizePanel;
        private DevExpress.XtraReports.UI.XRLabel TrackerText27;
        private DevExpress.XtraReports.UI.XRLabel TrackerText21;
        private DevExpress.XtraReports.UI.XRLabel TrackerText16;
        private DevExpress.XtraReports.UI.XRLabel TrackerText8;
        private DevExpress.XtraReports.UI.XRPictureBox TrackerImage27;
        private DevExpress.XtraReports.UI.XRPictureBox TrackerImage21;
        private DevExpress.XtraReports.UI.XRPictureBox TrackerImage8;
        private DevExpress.XtraReports.UI.XRPanel LightingImagePanel;
        private DevExpress.XtraReports.UI.XRLabel LightingTextComboBar;
        private DevExpress.XtraReports.UI.XRLabel LightingTextLEDRound;
        private DevExpress.XtraReports.UI.XRLabel LightingTextLEDSpot;
        private DevExpress.XtraReports.UI.XRLabel LightingTextLEDFlood;
        private DevExpress.XtraReports.UI.XRPictureBox LightingImageComboBar;
        private DevExpress.XtraReports.UI.XRPictureBox LightingImageLEDRound;
        private DevExpress.XtraReports.UI.XRPictureBox LightingImageLEDSpot;
        private DevExpress.XtraReports.UI.XRPictureBox LightingImageLEDFlood;
        private DevExpress.XtraReports.UI.XRPageBreak xrPageBreak1;
        private DevExpress.XtraReports.UI.XRPanel FrontViewPanel;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;
        private DevExpress.XtraReports.UI.XRPanel SideViewPanel;
        private DevExpress.XtraReports.UI.XRLabel SideViewText;
        private DevExpress.XtraReports.UI.XRPanel TopViewPanel;
        private DevExpress.XtraReports.UI.XRLabel TopViewText;
        private DevExpress.XtraReports.UI.XRLabel InputLightCount;
        private DevExpress.XtraReports.UI.XRLabel InputFlux;
        private DevExpress.XtraReports.UI.XRLabel InputMaterial;
        private DevExpress.XtraReports.UI.XRLabel InputPitch;
        private DevExpress.XtraReports.UI.XRLabel InputYaw;
        private DevExpress.XtraReports.UI.XRPanel xrPanel1;
        private DevExpress.XtraReports.UI.XRPictureBox LensImage8;
        private DevExpress.XtraReports.UI.XRPictureBox LensImage25;
        private DevExpress.XtraReports.UI.XRPictureBox LensImage125;
        private DevExpress.XtraReports.UI.XRPictureBox xrPictureBox1;
        private DevExpress.XtraReports.UI.XRLabel LensText8;
        private DevExpress.XtraReports.UI.XRLabel LensText25;
        private DevExpress.XtraReports.UI.XRLabel LensText125;
        private DevExpress.XtraReports.UI.XRLabel BarText2;
        private DevExpress.XtraReports.UI.XRLabel BarText1;
        private DevExpress.XtraReports.UI.XRLabel BarText6;
        private DevExpress.XtraReports.UI.XRPictureBox BarImage2;
        private DevExpress.XtraReports.UI.XRPictureBox EnvTopView;
        private DevExpress.XtraReports.UI.XRPictureBox EnvSideView;
        private DevExpress.XtraReports.UI.XRPictureBox EnvPerspView;
        private DevExpress.XtraReports.UI.XRLabel InputTopDepth;
        private DevExpress.XtraReports.UI.XRLabel InputTopWidth;
        private DevExpress.XtraReports.UI.XRLabel InputPerspStandoff;
        private DevExpress.XtraReports.UI.XRLabel InputCamDistance;
        private DevExpress.XtraReports.UI.XRLabel InputFrontHeight;
        private DevExpress.XtraReports.UI.XRLabel InputSideHeight;
        private DevExpress.XtraReports.UI.XRLabel InputSideDepth;
        private DevExpress.XtraReports.UI.XRLabel InputCamHeight;
        private DevExpress.XtraReports.UI.XRLabel InputFrontWidth;
        private DevExpress.XtraReports.UI.XRLabel InputTopCamOffset;
        private DevExpress.XtraReports.UI.XRLabel InputTilt;
        private DevExpress.XtraReports.UI.XRLabel InputAperture;
        private DevExpress.XtraReports.UI.XRPictureBox xrPictureBox2;
        private DevExpress.XtraReports.UI.XRLabel InputComment;
        private DevExpress.XtraReports.UI.XRPanel xrPanel2;
        private DevExpress.XtraReports.UI.XRLabel xrLabel2;
        private DevExpress.XtraReports.UI.XRLabel xrLabel1;
        private DevExpress.XtraReports.UI.XRPanel xrPanel3;
        private DevExpress.XtraReports.UI.XRLabel xrLabel3;
        private DevExpress.XtraReports.UI.XRLabel InputHeight;
        private DevExpress.XtraReports.UI.XRLabel InputDepth;
        private DevExpress.XtraReports.UI.XRLabel InputWidth;
        private DevExpress.XtraReports.UI.XRLabel InputFocus;
        private DevExpress.XtraReports.UI.XRPanel xrPanel4;
        private DevExpress.XtraReports.UI.XRLabel xrLabel14;
        private DevExpress.XtraReports.UI.XRPictureBox EnvFrontView;
        private DevExpress.XtraReports.UI.XRPictureBox TrackerImage16;
        private DevExpress.XtraReports.UI.XRLabel xrLabel5;
        private DevExpress.XtraReports.UI.XRLabel InputFrontCamHeight;
        private DevExpress.XtraReports.UI.XRLabel InputFrontCamOffset;
        private DevExpress.XtraReports.UI.XRLabel InputTopCamDistance;
        private DevExpress.XtraReports.UI.XRLabel TiltLegend;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public EnvironmentReport()
        {
            InitializeComponent();
        }

        public EnvironmentReport(Models.EnvironmentModel env, string title, string comment)
        {
            InitializeComponent();
            if (string.IsNullOrWhiteSpace(title))
            {
                HeaderTitle.Text = "Setup Report";
            }
            else
            {
                HeaderTitle.Text = title;
            }
            InputComment.Text = comment;
            InputTrackerSpeed.Text = "Tracker Speed : " + env.Speed.ToString("0.#") + " m/s";
            InputFramerate.Text = "Optimal Framerate : " + env.Framerate.ToString("###0") + " Hz";
            InputPitch.Text = "Pitch Range: ±" + env.PitchRange.ToString("0.0") + "°";
            InputYaw.Text = "Yaw Range: ±" + env.YawRange.ToString("0.0") + "°";
            InputWidth.Text = "Width : " + env.X.ToString("0.0") + " m";
            InputDepth.Text = "Depth : " + env.Z.ToString("0.0") + " m";
            InputHeight.Text = "Height : " + env.Y.ToString("0.0") + " m";
            InputTilt.Text = "Tilt Angle : " + env.AvgTilt.ToString("0.0") + "°";
            TiltLegend.Text = "Marking Increment is 5° ";
            InputFocus.Text = "Focus : " + env.Standoff.ToString("0.0") + " m";
            InputAperture.Text = "Aperture : " + env.Aperture.ToString("0.0");
            InputMaterial.Text = "Material : " + env.Material;
            InputLightCount.Text = "Lighting Units : " + env.AmountOfLight.ToString("0");
            InputFlux.Text = "Level at Target : " + env.Lux.ToString("0.#") + " Lux";
            InputFrontWidth.Text = "W " + env.X.ToString("0.0") + " m";
            InputFrontHeight.Text = "H " + env.Y.ToString("0.0") + " m";
            InputFrontCamHeight.Text = "Camera Height " + env.Height.ToString("0.0") + " m";
            InputFrontCamOffset.Text = "Lateral Offset " + env.Offset.ToString("0.0") + " m";
            InputSideHeight.Text = "H " + env.Y.ToString("0.0") + " m";
            InputSideDepth.Text = "D " + env.Z.ToString("0.0") + " m";
            InputCamHeight.Text = "Camera Height " + env.Height.ToString("0.0") + " m";
            InputCamDistance.Text = "Ground Dist " + env.StandoffZ.ToString("0.0") + " m";
            InputTopCamOffset.Text = "Lateral Offset " + env.Offset.ToString("0.0") + " m";
            InputTopCamDistance.Text = "Ground Dist " + env.StandoffZ.ToString("0.0") + " m";
            InputTopDepth.Text = "D " + env.Z.ToString("0.0") + " m";
            InputTopWidth.Text = "W " + env.X.ToString("0.0") + " m";

            InputPerspStandoff.Text = "Focus Dist " + Math.Sqrt((env.Offset * env.Offset) + (env.Height * env.Height) + (env.StandoffZ * env.StandoffZ)).ToString("0.0") + " m";
            switch (env.BarLength)
            {
                case 0.6:
                    this.BarText6.ForeColor = System.Drawing.Color.Green;
                    break;
                case 1:
                    this.BarText1.ForeColor = System.Drawing.Color.Green;
                    break;

                case 2:
                    this.BarText2.ForeColor = System.Drawing.Color.Green;
                    break;
            }

            switch (env.TrackerDotSize)
            {
                case 8:
                    this.TrackerImage8.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Tracker_08_OK, true);
                    this.TrackerText8.ForeColor = System.Drawing.Color.Green;

                    break;

                case 16:
                    this.TrackerImage16.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Tracker_16_OK, true);
                    this.TrackerText16.ForeColor = System.Drawing.Color.Green;

                    break;

                case 21:
                    this.TrackerImage21.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Tracker_21_OK, true);
                    this.TrackerText21.ForeColor = System.Drawing.Color.Green;

                    break;

                case 27:
                    this.TrackerImage27.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Tracker_27_OK, true);
                    this.TrackerText27.ForeColor = System.Drawing.Color.Green;

                    break;
            }
            switch (env.Light.Name)
            {
                case Models.LightModel.LightName.Floodlight_2X3:
                    this.LightingImageLEDFlood.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Led_6F_OK, true);
                    this.LightingTextLEDFlood.ForeColor = System.Drawing.Color.Green;
                    break;

                case Models.LightModel.LightName.Spotlight_2X3:
                    this.LightingImageLEDSpot.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Led_6S_OK, true);
                    this.LightingTextLEDSpot.ForeColor = System.Drawing.Color.Green;
                    break;

                case Models.LightModel.LightName.Spotlight_Circle:
                    this.LightingImageLEDRound.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Led_100S_OK, true);
                    this.LightingTextLEDRound.ForeColor = System.Drawing.Color.Green;
                    break;

                case Models.LightModel.LightName.Spotlight_2X10:
                    this.LightingImageComboBar.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Led_20S_OK, true);
                    this.LightingTextComboBar.ForeColor = System.Drawing.Color.Green;
                    break;

            }

            switch (env.Lens)
            {
                case 8:
                    this.LensImage8.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Lens_8mm_OK, true);
                    this.LensText8.ForeColor = System.Drawing.Color.Green;
                    break;

                case 12.5:
                    this.LensImage125.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Lens_12mm_OK, true);
                    this.LensText125.ForeColor = System.Drawing.Color.Green;
                    break;

                case 25:
                    this.LensImage25.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(PellaRen.Common.Properties.Resources.Lens_25mm_OK, true);
                    this.LensText25.ForeColor = System.Drawing.Color.Green;
                    break;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.HeaderPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.xrLabel1 = new DevExpress.XtraReports.UI.XRLabel();
            this.PellaRenLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.CalvoMexLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.InputComment = new DevExpress.XtraReports.UI.XRLabel();
            this.HeaderTitle = new DevExpress.XtraReports.UI.XRLabel();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.FooterPageNumber = new DevExpress.XtraReports.UI.XRPageInfo();
            this.FooterDate = new DevExpress.XtraReports.UI.XRPageInfo();
            this.FooterWebsite = new DevExpress.XtraReports.UI.XRLabel();
            this.Detail = new DevExpress.XtraReports.UI.DetailBand();
            this.InputTopWidth = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPanel4 = new DevExpress.XtraReports.UI.XRPanel();
            this.InputFrontCamOffset = new DevExpress.XtraReports.UI.XRLabel();
            this.InputFrontCamHeight = new DevExpress.XtraReports.UI.XRLabel();
            this.InputFrontWidth = new DevExpress.XtraReports.UI.XRLabel();
            this.InputFrontHeight = new DevExpress.XtraReports.UI.XRLabel();
            this.EnvFrontView = new DevExpress.XtraReports.UI.XRPictureBox();
            this.xrLabel14 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPanel3 = new DevExpress.XtraReports.UI.XRPanel();
            this.InputHeight = new DevExpress.XtraReports.UI.XRLabel();
            this.InputDepth = new DevExpress.XtraReports.UI.XRLabel();
            this.InputWidth = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel3 = new DevExpress.XtraReports.UI.XRLabel();
            this.InputYaw = new DevExpress.XtraReports.UI.XRLabel();
            this.InputPitch = new DevExpress.XtraReports.UI.XRLabel();
            this.InputFramerate = new DevExpress.XtraReports.UI.XRLabel();
            this.InputTrackerSpeed = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPanel2 = new DevExpress.XtraReports.UI.XRPanel();
            this.InputFocus = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPanel1 = new DevExpress.XtraReports.UI.XRPanel();
            this.LensText125 = new DevExpress.XtraReports.UI.XRLabel();
            this.LensImage125 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LensText25 = new DevExpress.XtraReports.UI.XRLabel();
            this.LensImage25 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LensText8 = new DevExpress.XtraReports.UI.XRLabel();
            this.LensImage8 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.InputAperture = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            this.FrontViewPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.InputPerspStandoff = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            this.SideViewPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.InputCamHeight = new DevExpress.XtraReports.UI.XRLabel();
            this.InputSideDepth = new DevExpress.XtraReports.UI.XRLabel();
            this.InputSideHeight = new DevExpress.XtraReports.UI.XRLabel();
            this.InputCamDistance = new DevExpress.XtraReports.UI.XRLabel();
            this.EnvSideView = new DevExpress.XtraReports.UI.XRPictureBox();
            this.SideViewText = new DevExpress.XtraReports.UI.XRLabel();
            this.TopViewPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.InputTopCamDistance = new DevExpress.XtraReports.UI.XRLabel();
            this.InputTopCamOffset = new DevExpress.XtraReports.UI.XRLabel();
            this.InputTopDepth = new DevExpress.XtraReports.UI.XRLabel();
            this.EnvTopView = new DevExpress.XtraReports.UI.XRPictureBox();
            this.TopViewText = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPageBreak1 = new DevExpress.XtraReports.UI.XRPageBreak();
            this.TrackerPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.InputMaterial = new DevExpress.XtraReports.UI.XRLabel();
            this.TrackerSizePanel = new DevExpress.XtraReports.UI.XRPanel();
            this.TrackerText27 = new DevExpress.XtraReports.UI.XRLabel();
            this.TrackerText21 = new DevExpress.XtraReports.UI.XRLabel();
            this.TrackerText16 = new DevExpress.XtraReports.UI.XRLabel();
            this.TrackerText8 = new DevExpress.XtraReports.UI.XRLabel();
            this.TrackerImage27 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.TrackerImage21 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.TrackerImage16 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.TrackerImage8 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.TrackerText = new DevExpress.XtraReports.UI.XRLabel();
            this.LightingPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.InputLightCount = new DevExpress.XtraReports.UI.XRLabel();
            this.InputFlux = new DevExpress.XtraReports.UI.XRLabel();
            this.LightingImagePanel = new DevExpress.XtraReports.UI.XRPanel();
            this.LightingTextComboBar = new DevExpress.XtraReports.UI.XRLabel();
            this.LightingTextLEDRound = new DevExpress.XtraReports.UI.XRLabel();
            this.LightingTextLEDSpot = new DevExpress.XtraReports.UI.XRLabel();
            this.LightingTextLEDFlood = new DevExpress.XtraReports.UI.XRLabel();
            this.LightingImageComboBar = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LightingImageLEDRound = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LightingImageLEDSpot = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LightingImageLEDFlood = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LightingText = new DevExpress.XtraReports.UI.XRLabel();
            this.CameraTiltPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.TiltLegend = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPictureBox2 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.InputTilt = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPictureBox1 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.CameraTiltText = new DevExpress.XtraReports.UI.XRLabel();
            this.BarLengthPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.BarText2 = new DevExpress.XtraReports.UI.XRLabel();
            this.BarText1 = new DevExpress.XtraReports.UI.XRLabel();
            this.BarText6 = new DevExpress.XtraReports.UI.XRLabel();
            this.BarImage2 = new DevExpress.XtraReports.UI.XRPictureBox();
            this.BarLengthText = new DevExpress.XtraReports.UI.XRLabel();
            this.MeasurementDetailPanel = new DevExpress.XtraReports.UI.XRPanel();
            this.xrLabel5 = new DevExpress.XtraReports.UI.XRLabel();
            this.PersepectiveImage = new DevExpress.XtraReports.UI.XRPictureBox();
            this.EnvPerspView = new DevExpress.XtraReports.UI.XRPictureBox();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.HeaderPanel});
            this.TopMargin.HeightF = 102.4986F;
            this.TopMargin.Name = "TopMargin";
            // 
            // HeaderPanel
            // 
            this.HeaderPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel1,
            this.PellaRenLogo,
            this.CalvoMexLogo});
            this.HeaderPanel.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.HeaderPanel.Name = "HeaderPanel";
            this.HeaderPanel.SizeF = new System.Drawing.SizeF(756.0001F, 102.4986F);
            // 
            // xrLabel1
            // 
            this.xrLabel1.Font = new System.Drawing.Font("Times New Roman", 18F, System.Drawing.FontStyle.Bold);
            this.xrLabel1.LocationFloat = new DevExpress.Utils.PointFloat(122.2333F, 10.00001F);
            this.xrLabel1.Multiline = true;
            this.xrLabel1.Name = "xrLabel1";
            this.xrLabel1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel1.SizeF = new System.Drawing.SizeF(494.7153F, 82.49858F);
            this.xrLabel1.StylePriority.UseFont = false;
            this.xrLabel1.StylePriority.UseTextAlignment = false;
            this.xrLabel1.Text = "PellaRen\r\nBuild Instructions v1.0";
            this.xrLabel1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // PellaRenLogo
            // 
            this.PellaRenLogo.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.PellaRenLogo), true);
            this.PellaRenLogo.LocationFloat = new DevExpress.Utils.PointFloat(656.0002F, 0F);
            this.PellaRenLogo.Name = "PellaRenLogo";
            this.PellaRenLogo.SizeF = new System.Drawing.SizeF(99.99994F, 97.59208F);
            this.PellaRenLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // CalvoMexLogo
            // 
            this.CalvoMexLogo.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.EZMetrology2022), true);
            this.CalvoMexLogo.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.CalvoMexLogo.Name = "CalvoMexLogo";
            this.CalvoMexLogo.SizeF = new System.Drawing.SizeF(100F, 97.87185F);
            this.CalvoMexLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // InputComment
            // 
            this.InputComment.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputComment.Font = new System.Drawing.Font("Times New Roman", 12F);
            this.InputComment.LocationFloat = new DevExpress.Utils.PointFloat(14.83833F, 73.28183F);
            this.InputComment.Multiline = true;
            this.InputComment.Name = "InputComment";
            this.InputComment.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputComment.SizeF = new System.Drawing.SizeF(347.0511F, 35.58337F);
            this.InputComment.StylePriority.UseBorders = false;
            this.InputComment.StylePriority.UseFont = false;
            this.InputComment.StylePriority.UseTextAlignment = false;
            this.InputComment.Text = "InputComment";
            this.InputComment.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // HeaderTitle
            // 
            this.HeaderTitle.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.HeaderTitle.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Borders", "\'None\'")});
            this.HeaderTitle.Font = new System.Drawing.Font("Times New Roman", 18F, System.Drawing.FontStyle.Bold);
            this.HeaderTitle.LocationFloat = new DevExpress.Utils.PointFloat(14.83833F, 33.00003F);
            this.HeaderTitle.Multiline = true;
            this.HeaderTitle.Name = "HeaderTitle";
            this.HeaderTitle.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.HeaderTitle.SizeF = new System.Drawing.SizeF(347.0511F, 36.64993F);
            this.HeaderTitle.StylePriority.UseBorders = false;
            this.HeaderTitle.StylePriority.UseFont = false;
            this.HeaderTitle.StylePriority.UseTextAlignment = false;
            this.HeaderTitle.Text = "HeaderTitle";
            this.HeaderTitle.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.FooterPageNumber,
            this.FooterDate,
            this.FooterWebsite});
            this.BottomMargin.HeightF = 59F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // FooterPageNumber
            // 
            this.FooterPageNumber.Font = new System.Drawing.Font("Times New Roman", 12F);
            this.FooterPageNumber.LocationFloat = new DevExpress.Utils.PointFloat(599.4073F, 26.0725F);
            this.FooterPageNumber.Name = "FooterPageNumber";
            this.FooterPageNumber.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.FooterPageNumber.SizeF = new System.Drawing.SizeF(154.8716F, 25.66485F);
            this.FooterPageNumber.StylePriority.UseFont = false;
            this.FooterPageNumber.StylePriority.UseTextAlignment = false;
            this.FooterPageNumber.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomRight;
            this.FooterPageNumber.TextFormatString = "Page {0} of {1}";
            // 
            // FooterDate
            // 
            this.FooterDate.Font = new System.Drawing.Font("Times New Roman", 12F);
            this.FooterDate.LocationFloat = new DevExpress.Utils.PointFloat(601.1281F, 0F);
            this.FooterDate.Name = "FooterDate";
            this.FooterDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.FooterDate.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.FooterDate.SizeF = new System.Drawing.SizeF(154.8716F, 26.07252F);
            this.FooterDate.StylePriority.UseFont = false;
            this.FooterDate.StylePriority.UseTextAlignment = false;
            this.FooterDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomRight;
            this.FooterDate.TextFormatString = "{0:MM/dd/yyyy}";
            // 
            // FooterWebsite
            // 
            this.FooterWebsite.Font = new System.Drawing.Font("Times New Roman", 12F);
            this.FooterWebsite.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0.0001271566F);
            this.FooterWebsite.Multiline = true;
            this.FooterWebsite.Name = "FooterWebsite";
            this.FooterWebsite.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.FooterWebsite.SizeF = new System.Drawing.SizeF(218.7502F, 51.73724F);
            this.FooterWebsite.StylePriority.UseFont = false;
            this.FooterWebsite.StylePriority.UseTextAlignment = false;
            this.FooterWebsite.Text = "www.calvomex.example";
            this.FooterWebsite.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // Detail
            // 
            this.Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputTopWidth,
            this.xrPanel4,
            this.xrPanel3,
            this.xrPanel2,
            this.FrontViewPanel,
            this.SideViewPanel,
            this.TopViewPanel,
            this.xrPageBreak1,
            this.TrackerPanel,
            this.LightingPanel,
            this.CameraTiltPanel,
            this.BarLengthPanel,
            this.MeasurementDetailPanel,
            this.PersepectiveImage,
            this.EnvPerspView});
            this.Detail.HeightF = 1792.173F;
            this.Detail.Name = "Detail";
            // 
            // InputTopWidth
            // 
            this.InputTopWidth.Angle = 90F;
            this.InputTopWidth.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputTopWidth.LocationFloat = new DevExpress.Utils.PointFloat(713.0563F, 1485.449F);
            this.InputTopWidth.Multiline = true;
            this.InputTopWidth.Name = "InputTopWidth";
            this.InputTopWidth.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputTopWidth.SizeF = new System.Drawing.SizeF(28.81543F, 121.0769F);
            this.InputTopWidth.StylePriority.UseFont = false;
            this.InputTopWidth.StylePriority.UseTextAlignment = false;
            this.InputTopWidth.Text = "InputTopWidth";
            this.InputTopWidth.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrPanel4
            // 
            this.xrPanel4.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputFrontCamOffset,
            this.InputFrontCamHeight,
            this.InputFrontWidth,
            this.InputFrontHeight,
            this.EnvFrontView,
            this.xrLabel14});
            this.xrPanel4.LocationFloat = new DevExpress.Utils.PointFloat(3.72053F, 968.418F);
            this.xrPanel4.Name = "xrPanel4";
            this.xrPanel4.SizeF = new System.Drawing.SizeF(338.2713F, 331.5306F);
            // 
            // InputFrontCamOffset
            // 
            this.InputFrontCamOffset.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputFrontCamOffset.LocationFloat = new DevExpress.Utils.PointFloat(135.1311F, 36.74664F);
            this.InputFrontCamOffset.Multiline = true;
            this.InputFrontCamOffset.Name = "InputFrontCamOffset";
            this.InputFrontCamOffset.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFrontCamOffset.SizeF = new System.Drawing.SizeF(152.8535F, 25.12219F);
            this.InputFrontCamOffset.StylePriority.UseFont = false;
            this.InputFrontCamOffset.StylePriority.UseTextAlignment = false;
            this.InputFrontCamOffset.Tag = "InputFrontCamOffset";
            this.InputFrontCamOffset.Text = "InputFrontCamOffset";
            this.InputFrontCamOffset.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // InputFrontCamHeight
            // 
            this.InputFrontCamHeight.Angle = 90F;
            this.InputFrontCamHeight.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputFrontCamHeight.LocationFloat = new DevExpress.Utils.PointFloat(260.9398F, 104.8984F);
            this.InputFrontCamHeight.Multiline = true;
            this.InputFrontCamHeight.Name = "InputFrontCamHeight";
            this.InputFrontCamHeight.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFrontCamHeight.SizeF = new System.Drawing.SizeF(39.18965F, 149.8163F);
            this.InputFrontCamHeight.StylePriority.UseFont = false;
            this.InputFrontCamHeight.StylePriority.UseTextAlignment = false;
            this.InputFrontCamHeight.Tag = "InputFrontCamHeight";
            this.InputFrontCamHeight.Text = "InputFrontCamHeight";
            this.InputFrontCamHeight.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // InputFrontWidth
            // 
            this.InputFrontWidth.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputFrontWidth.LocationFloat = new DevExpress.Utils.PointFloat(97.03799F, 275.6901F);
            this.InputFrontWidth.Multiline = true;
            this.InputFrontWidth.Name = "InputFrontWidth";
            this.InputFrontWidth.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFrontWidth.SizeF = new System.Drawing.SizeF(134.6101F, 35.3999F);
            this.InputFrontWidth.StylePriority.UseFont = false;
            this.InputFrontWidth.StylePriority.UseTextAlignment = false;
            this.InputFrontWidth.Tag = "InputFrontWidth";
            this.InputFrontWidth.Text = "InputFrontWidth";
            this.InputFrontWidth.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            // 
            // InputFrontHeight
            // 
            this.InputFrontHeight.Angle = 90F;
            this.InputFrontHeight.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputFrontHeight.LocationFloat = new DevExpress.Utils.PointFloat(49.31376F, 129.3474F);
            this.InputFrontHeight.Multiline = true;
            this.InputFrontHeight.Name = "InputFrontHeight";
            this.InputFrontHeight.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFrontHeight.SizeF = new System.Drawing.SizeF(27.55466F, 114.1211F);
            this.InputFrontHeight.StylePriority.UseFont = false;
            this.InputFrontHeight.StylePriority.UseTextAlignment = false;
            this.InputFrontHeight.Text = "InputFrontHeight";
            this.InputFrontHeight.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // EnvFrontView
            // 
            this.EnvFrontView.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Env_View_Front), true);
            this.EnvFrontView.LocationFloat = new DevExpress.Utils.PointFloat(16.6184F, 49.81488F);
            this.EnvFrontView.Name = "EnvFrontView";
            this.EnvFrontView.SizeF = new System.Drawing.SizeF(307.438F, 243.6666F);
            this.EnvFrontView.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // xrLabel14
            // 
            this.xrLabel14.Font = new System.Drawing.Font("Zilap Orion", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.xrLabel14.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.xrLabel14.Multiline = true;
            this.xrLabel14.Name = "xrLabel14";
            this.xrLabel14.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel14.SizeF = new System.Drawing.SizeF(142.3544F, 23F);
            this.xrLabel14.StylePriority.UseFont = false;
            this.xrLabel14.Text = "Front View";
            // 
            // xrPanel3
            // 
            this.xrPanel3.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.xrPanel3.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputHeight,
            this.InputDepth,
            this.InputWidth,
            this.xrLabel3,
            this.InputYaw,
            this.InputPitch,
            this.InputFramerate,
            this.InputTrackerSpeed});
            this.xrPanel3.LocationFloat = new DevExpress.Utils.PointFloat(391.5956F, 201.746F);
            this.xrPanel3.Name = "xrPanel3";
            this.xrPanel3.SizeF = new System.Drawing.SizeF(364.4047F, 129.0607F);
            this.xrPanel3.StylePriority.UseBorders = false;
            // 
            // InputHeight
            // 
            this.InputHeight.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputHeight.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputHeight.LocationFloat = new DevExpress.Utils.PointFloat(228.6659F, 70.64998F);
            this.InputHeight.Multiline = true;
            this.InputHeight.Name = "InputHeight";
            this.InputHeight.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputHeight.SizeF = new System.Drawing.SizeF(100F, 23F);
            this.InputHeight.StylePriority.UseBorders = false;
            this.InputHeight.StylePriority.UseFont = false;
            this.InputHeight.Text = "Height";
            // 
            // InputDepth
            // 
            this.InputDepth.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputDepth.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputDepth.LocationFloat = new DevExpress.Utils.PointFloat(125.353F, 70.64998F);
            this.InputDepth.Multiline = true;
            this.InputDepth.Name = "InputDepth";
            this.InputDepth.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputDepth.SizeF = new System.Drawing.SizeF(100F, 23F);
            this.InputDepth.StylePriority.UseBorders = false;
            this.InputDepth.StylePriority.UseFont = false;
            this.InputDepth.Text = "Depth";
            // 
            // InputWidth
            // 
            this.InputWidth.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputWidth.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputWidth.LocationFloat = new DevExpress.Utils.PointFloat(18.81445F, 70.64998F);
            this.InputWidth.Multiline = true;
            this.InputWidth.Name = "InputWidth";
            this.InputWidth.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputWidth.SizeF = new System.Drawing.SizeF(100F, 23F);
            this.InputWidth.StylePriority.UseBorders = false;
            this.InputWidth.StylePriority.UseFont = false;
            this.InputWidth.Text = "Width";
            // 
            // xrLabel3
            // 
            this.xrLabel3.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrLabel3.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(0F, 1.525879E-05F);
            this.xrLabel3.Multiline = true;
            this.xrLabel3.Name = "xrLabel3";
            this.xrLabel3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel3.SizeF = new System.Drawing.SizeF(328.6659F, 17.68903F);
            this.xrLabel3.StylePriority.UseBorders = false;
            this.xrLabel3.StylePriority.UseFont = false;
            this.xrLabel3.StylePriority.UseTextAlignment = false;
            this.xrLabel3.Text = "Application Specs";
            this.xrLabel3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // InputYaw
            // 
            this.InputYaw.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputYaw.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputYaw.LocationFloat = new DevExpress.Utils.PointFloat(173.4574F, 92.64999F);
            this.InputYaw.Multiline = true;
            this.InputYaw.Name = "InputYaw";
            this.InputYaw.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputYaw.SizeF = new System.Drawing.SizeF(155.2083F, 23F);
            this.InputYaw.StylePriority.UseBorders = false;
            this.InputYaw.StylePriority.UseFont = false;
            this.InputYaw.Text = "InputYaw";
            // 
            // InputPitch
            // 
            this.InputPitch.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputPitch.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputPitch.LocationFloat = new DevExpress.Utils.PointFloat(18.91445F, 92.64999F);
            this.InputPitch.Multiline = true;
            this.InputPitch.Name = "InputPitch";
            this.InputPitch.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputPitch.SizeF = new System.Drawing.SizeF(144.013F, 23F);
            this.InputPitch.StylePriority.UseBorders = false;
            this.InputPitch.StylePriority.UseFont = false;
            this.InputPitch.Text = "InputPitch";
            // 
            // InputFramerate
            // 
            this.InputFramerate.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputFramerate.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputFramerate.LocationFloat = new DevExpress.Utils.PointFloat(18.81445F, 45.64992F);
            this.InputFramerate.Multiline = true;
            this.InputFramerate.Name = "InputFramerate";
            this.InputFramerate.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFramerate.SizeF = new System.Drawing.SizeF(199.5494F, 23.00003F);
            this.InputFramerate.StylePriority.UseBorders = false;
            this.InputFramerate.StylePriority.UseFont = false;
            this.InputFramerate.StylePriority.UseTextAlignment = false;
            this.InputFramerate.Text = "Framerate";
            this.InputFramerate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // InputTrackerSpeed
            // 
            this.InputTrackerSpeed.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputTrackerSpeed.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputTrackerSpeed.LocationFloat = new DevExpress.Utils.PointFloat(18.81451F, 23.64998F);
            this.InputTrackerSpeed.Multiline = true;
            this.InputTrackerSpeed.Name = "InputTrackerSpeed";
            this.InputTrackerSpeed.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputTrackerSpeed.SizeF = new System.Drawing.SizeF(199.5493F, 22.99997F);
            this.InputTrackerSpeed.StylePriority.UseBorders = false;
            this.InputTrackerSpeed.StylePriority.UseFont = false;
            this.InputTrackerSpeed.StylePriority.UseTextAlignment = false;
            this.InputTrackerSpeed.Text = "TrackerSpeed";
            this.InputTrackerSpeed.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrPanel2
            // 
            this.xrPanel2.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.xrPanel2.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputFocus,
            this.xrPanel1,
            this.InputAperture,
            this.xrLabel2});
            this.xrPanel2.LocationFloat = new DevExpress.Utils.PointFloat(5.676632E-05F, 539.3795F);
            this.xrPanel2.Name = "xrPanel2";
            this.xrPanel2.SizeF = new System.Drawing.SizeF(382.4809F, 180.7686F);
            this.xrPanel2.StylePriority.UseBorders = false;
            // 
            // InputFocus
            // 
            this.InputFocus.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputFocus.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputFocus.LocationFloat = new DevExpress.Utils.PointFloat(14.83827F, 32.99994F);
            this.InputFocus.Multiline = true;
            this.InputFocus.Name = "InputFocus";
            this.InputFocus.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFocus.SizeF = new System.Drawing.SizeF(160.4272F, 22.99994F);
            this.InputFocus.StylePriority.UseBorders = false;
            this.InputFocus.StylePriority.UseFont = false;
            this.InputFocus.StylePriority.UseTextAlignment = false;
            this.InputFocus.Text = "InputFocus";
            this.InputFocus.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrPanel1
            // 
            this.xrPanel1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrPanel1.CanGrow = false;
            this.xrPanel1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LensText125,
            this.LensImage125,
            this.LensText25,
            this.LensImage25,
            this.LensText8,
            this.LensImage8});
            this.xrPanel1.KeepTogether = false;
            this.xrPanel1.LocationFloat = new DevExpress.Utils.PointFloat(9.999944F, 62.47327F);
            this.xrPanel1.Name = "xrPanel1";
            this.xrPanel1.SizeF = new System.Drawing.SizeF(365.9853F, 118.2953F);
            this.xrPanel1.StylePriority.UseBorders = false;
            // 
            // LensText125
            // 
            this.LensText125.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.LensText125.ForeColor = System.Drawing.Color.Red;
            this.LensText125.LocationFloat = new DevExpress.Utils.PointFloat(136.743F, 95.29535F);
            this.LensText125.Multiline = true;
            this.LensText125.Name = "LensText125";
            this.LensText125.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LensText125.SizeF = new System.Drawing.SizeF(100F, 23F);
            this.LensText125.StylePriority.UseFont = false;
            this.LensText125.StylePriority.UseForeColor = false;
            this.LensText125.StylePriority.UseTextAlignment = false;
            this.LensText125.Text = "12.5 mm";
            this.LensText125.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LensImage125
            // 
            this.LensImage125.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Lens_12mm_NOK), true);
            this.LensImage125.LocationFloat = new DevExpress.Utils.PointFloat(136.4642F, 0F);
            this.LensImage125.Name = "LensImage125";
            this.LensImage125.SizeF = new System.Drawing.SizeF(100F, 80F);
            this.LensImage125.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LensImage125.StylePriority.UseBorderColor = false;
            this.LensImage125.StylePriority.UseBorderWidth = false;
            // 
            // LensText25
            // 
            this.LensText25.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.LensText25.ForeColor = System.Drawing.Color.Red;
            this.LensText25.LocationFloat = new DevExpress.Utils.PointFloat(265.9853F, 95.29523F);
            this.LensText25.Multiline = true;
            this.LensText25.Name = "LensText25";
            this.LensText25.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LensText25.SizeF = new System.Drawing.SizeF(100F, 23F);
            this.LensText25.StylePriority.UseFont = false;
            this.LensText25.StylePriority.UseForeColor = false;
            this.LensText25.StylePriority.UseTextAlignment = false;
            this.LensText25.Text = "25 mm";
            this.LensText25.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LensImage25
            // 
            this.LensImage25.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Lens_25mm_NOK), true);
            this.LensImage25.LocationFloat = new DevExpress.Utils.PointFloat(263.0143F, 0F);
            this.LensImage25.Name = "LensImage25";
            this.LensImage25.SizeF = new System.Drawing.SizeF(100F, 80F);
            this.LensImage25.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LensImage25.StylePriority.UseBorderColor = false;
            this.LensImage25.StylePriority.UseBorderWidth = false;
            // 
            // LensText8
            // 
            this.LensText8.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.LensText8.ForeColor = System.Drawing.Color.Red;
            this.LensText8.LocationFloat = new DevExpress.Utils.PointFloat(0F, 95.29523F);
            this.LensText8.Multiline = true;
            this.LensText8.Name = "LensText8";
            this.LensText8.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LensText8.SizeF = new System.Drawing.SizeF(100F, 23F);
            this.LensText8.StylePriority.UseFont = false;
            this.LensText8.StylePriority.UseForeColor = false;
            this.LensText8.StylePriority.UseTextAlignment = false;
            this.LensText8.Text = "8 mm";
            this.LensText8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LensImage8
            // 
            this.LensImage8.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Lens_8mm_NOK), true);
            this.LensImage8.LocationFloat = new DevExpress.Utils.PointFloat(1.212542F, 0F);
            this.LensImage8.Name = "LensImage8";
            this.LensImage8.SizeF = new System.Drawing.SizeF(100F, 80F);
            this.LensImage8.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LensImage8.StylePriority.UseBorderColor = false;
            this.LensImage8.StylePriority.UseBorderWidth = false;
            // 
            // InputAperture
            // 
            this.InputAperture.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputAperture.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputAperture.LocationFloat = new DevExpress.Utils.PointFloat(201.1063F, 32.99994F);
            this.InputAperture.Multiline = true;
            this.InputAperture.Name = "InputAperture";
            this.InputAperture.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputAperture.SizeF = new System.Drawing.SizeF(160.7831F, 22.75378F);
            this.InputAperture.StylePriority.UseBorders = false;
            this.InputAperture.StylePriority.UseFont = false;
            this.InputAperture.StylePriority.UseTextAlignment = false;
            this.InputAperture.Text = "InputAperture";
            this.InputAperture.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLabel2
            // 
            this.xrLabel2.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrLabel2.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(9.536743E-05F, 0F);
            this.xrLabel2.Multiline = true;
            this.xrLabel2.Name = "xrLabel2";
            this.xrLabel2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel2.SizeF = new System.Drawing.SizeF(187.4998F, 17.68903F);
            this.xrLabel2.StylePriority.UseBorders = false;
            this.xrLabel2.StylePriority.UseFont = false;
            this.xrLabel2.StylePriority.UseTextAlignment = false;
            this.xrLabel2.Text = "Lens";
            this.xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // FrontViewPanel
            // 
            this.FrontViewPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputPerspStandoff,
            this.xrLabel4});
            this.FrontViewPanel.LocationFloat = new DevExpress.Utils.PointFloat(0F, 1318.292F);
            this.FrontViewPanel.Name = "FrontViewPanel";
            this.FrontViewPanel.SizeF = new System.Drawing.SizeF(327.7769F, 423.9585F);
            // 
            // InputPerspStandoff
            // 
            this.InputPerspStandoff.Angle = -39F;
            this.InputPerspStandoff.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputPerspStandoff.LocationFloat = new DevExpress.Utils.PointFloat(158.5587F, 79.37231F);
            this.InputPerspStandoff.Multiline = true;
            this.InputPerspStandoff.Name = "InputPerspStandoff";
            this.InputPerspStandoff.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputPerspStandoff.SizeF = new System.Drawing.SizeF(116.1856F, 77.45557F);
            this.InputPerspStandoff.StylePriority.UseFont = false;
            this.InputPerspStandoff.StylePriority.UseTextAlignment = false;
            this.InputPerspStandoff.Text = "InputPerspStandoff\r\n";
            this.InputPerspStandoff.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomLeft;
            // 
            // xrLabel4
            // 
            this.xrLabel4.Font = new System.Drawing.Font("Zilap Orion", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.xrLabel4.Multiline = true;
            this.xrLabel4.Name = "xrLabel4";
            this.xrLabel4.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel4.SizeF = new System.Drawing.SizeF(168.4632F, 23F);
            this.xrLabel4.StylePriority.UseFont = false;
            this.xrLabel4.Text = "Perspective";
            // 
            // SideViewPanel
            // 
            this.SideViewPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputCamHeight,
            this.InputSideDepth,
            this.InputSideHeight,
            this.InputCamDistance,
            this.EnvSideView,
            this.SideViewText});
            this.SideViewPanel.LocationFloat = new DevExpress.Utils.PointFloat(355.3602F, 968.418F);
            this.SideViewPanel.Name = "SideViewPanel";
            this.SideViewPanel.SizeF = new System.Drawing.SizeF(400.6402F, 331.5305F);
            // 
            // InputCamHeight
            // 
            this.InputCamHeight.Angle = 90F;
            this.InputCamHeight.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputCamHeight.LocationFloat = new DevExpress.Utils.PointFloat(10F, 94.06854F);
            this.InputCamHeight.Multiline = true;
            this.InputCamHeight.Name = "InputCamHeight";
            this.InputCamHeight.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputCamHeight.SizeF = new System.Drawing.SizeF(23.61108F, 149.8163F);
            this.InputCamHeight.StylePriority.UseFont = false;
            this.InputCamHeight.StylePriority.UseTextAlignment = false;
            this.InputCamHeight.Text = "InputCamHeight";
            this.InputCamHeight.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // InputSideDepth
            // 
            this.InputSideDepth.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputSideDepth.LocationFloat = new DevExpress.Utils.PointFloat(161.5885F, 274.9962F);
            this.InputSideDepth.Multiline = true;
            this.InputSideDepth.Name = "InputSideDepth";
            this.InputSideDepth.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputSideDepth.SizeF = new System.Drawing.SizeF(159.6849F, 25.26379F);
            this.InputSideDepth.StylePriority.UseFont = false;
            this.InputSideDepth.StylePriority.UseTextAlignment = false;
            this.InputSideDepth.Text = "InputSideDepth";
            this.InputSideDepth.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            // 
            // InputSideHeight
            // 
            this.InputSideHeight.Angle = 90F;
            this.InputSideHeight.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputSideHeight.LocationFloat = new DevExpress.Utils.PointFloat(357.8782F, 118.1069F);
            this.InputSideHeight.Multiline = true;
            this.InputSideHeight.Name = "InputSideHeight";
            this.InputSideHeight.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputSideHeight.SizeF = new System.Drawing.SizeF(27.66742F, 140.7621F);
            this.InputSideHeight.StylePriority.UseFont = false;
            this.InputSideHeight.StylePriority.UseTextAlignment = false;
            this.InputSideHeight.Text = "InputSideHeight";
            this.InputSideHeight.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // InputCamDistance
            // 
            this.InputCamDistance.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputCamDistance.LocationFloat = new DevExpress.Utils.PointFloat(68.58511F, 38.54761F);
            this.InputCamDistance.Multiline = true;
            this.InputCamDistance.Name = "InputCamDistance";
            this.InputCamDistance.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputCamDistance.SizeF = new System.Drawing.SizeF(169.8242F, 30.65924F);
            this.InputCamDistance.StylePriority.UseFont = false;
            this.InputCamDistance.StylePriority.UseTextAlignment = false;
            this.InputCamDistance.Text = "InputCamDistance";
            this.InputCamDistance.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomCenter;
            // 
            // EnvSideView
            // 
            this.EnvSideView.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Env_View_Side), true);
            this.EnvSideView.LocationFloat = new DevExpress.Utils.PointFloat(0F, 25.91669F);
            this.EnvSideView.Name = "EnvSideView";
            this.EnvSideView.SizeF = new System.Drawing.SizeF(394.7352F, 295.1766F);
            this.EnvSideView.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // SideViewText
            // 
            this.SideViewText.Font = new System.Drawing.Font("Zilap Orion", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SideViewText.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.SideViewText.Multiline = true;
            this.SideViewText.Name = "SideViewText";
            this.SideViewText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.SideViewText.SizeF = new System.Drawing.SizeF(254.5992F, 23F);
            this.SideViewText.StylePriority.UseFont = false;
            this.SideViewText.Text = "Side View";
            // 
            // TopViewPanel
            // 
            this.TopViewPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputTopCamDistance,
            this.InputTopCamOffset,
            this.InputTopDepth,
            this.EnvTopView,
            this.TopViewText});
            this.TopViewPanel.LocationFloat = new DevExpress.Utils.PointFloat(346.1592F, 1318.292F);
            this.TopViewPanel.Name = "TopViewPanel";
            this.TopViewPanel.SizeF = new System.Drawing.SizeF(409.8411F, 423.9586F);
            // 
            // InputTopCamDistance
            // 
            this.InputTopCamDistance.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputTopCamDistance.LocationFloat = new DevExpress.Utils.PointFloat(119.8671F, 117.7358F);
            this.InputTopCamDistance.Multiline = true;
            this.InputTopCamDistance.Name = "InputTopCamDistance";
            this.InputTopCamDistance.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputTopCamDistance.SizeF = new System.Drawing.SizeF(127.7431F, 22.99988F);
            this.InputTopCamDistance.StylePriority.UseFont = false;
            this.InputTopCamDistance.StylePriority.UseTextAlignment = false;
            this.InputTopCamDistance.Text = "InputTopCamDistance";
            this.InputTopCamDistance.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomCenter;
            // 
            // InputTopCamOffset
            // 
            this.InputTopCamOffset.Angle = 90F;
            this.InputTopCamOffset.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputTopCamOffset.LocationFloat = new DevExpress.Utils.PointFloat(7.127167F, 117.7358F);
            this.InputTopCamOffset.Multiline = true;
            this.InputTopCamOffset.Name = "InputTopCamOffset";
            this.InputTopCamOffset.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputTopCamOffset.SizeF = new System.Drawing.SizeF(33.11411F, 126.3203F);
            this.InputTopCamOffset.StylePriority.UseFont = false;
            this.InputTopCamOffset.StylePriority.UseTextAlignment = false;
            this.InputTopCamOffset.Text = "InputTopCamOffset";
            this.InputTopCamOffset.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // InputTopDepth
            // 
            this.InputTopDepth.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.InputTopDepth.LocationFloat = new DevExpress.Utils.PointFloat(181.2355F, 314.6279F);
            this.InputTopDepth.Multiline = true;
            this.InputTopDepth.Name = "InputTopDepth";
            this.InputTopDepth.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputTopDepth.SizeF = new System.Drawing.SizeF(136.3176F, 26.83765F);
            this.InputTopDepth.StylePriority.UseFont = false;
            this.InputTopDepth.StylePriority.UseTextAlignment = false;
            this.InputTopDepth.Text = "InputTopDepth";
            this.InputTopDepth.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            // 
            // EnvTopView
            // 
            this.EnvTopView.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Env_View_Top), true);
            this.EnvTopView.LocationFloat = new DevExpress.Utils.PointFloat(0F, 15.00037F);
            this.EnvTopView.Name = "EnvTopView";
            this.EnvTopView.SizeF = new System.Drawing.SizeF(390.6396F, 398.958F);
            this.EnvTopView.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // TopViewText
            // 
            this.TopViewText.Font = new System.Drawing.Font("Zilap Orion", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TopViewText.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.TopViewText.Multiline = true;
            this.TopViewText.Name = "TopViewText";
            this.TopViewText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TopViewText.SizeF = new System.Drawing.SizeF(113.5417F, 23F);
            this.TopViewText.StylePriority.UseFont = false;
            this.TopViewText.Text = "Top View";
            // 
            // xrPageBreak1
            // 
            this.xrPageBreak1.LocationFloat = new DevExpress.Utils.PointFloat(0F, 931.0273F);
            this.xrPageBreak1.Name = "xrPageBreak1";
            // 
            // TrackerPanel
            // 
            this.TrackerPanel.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.TrackerPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputMaterial,
            this.TrackerSizePanel,
            this.TrackerText});
            this.TrackerPanel.LocationFloat = new DevExpress.Utils.PointFloat(391.595F, 539.3795F);
            this.TrackerPanel.Name = "TrackerPanel";
            this.TrackerPanel.SizeF = new System.Drawing.SizeF(364.4047F, 180.7686F);
            this.TrackerPanel.StylePriority.UseBorders = false;
            // 
            // InputMaterial
            // 
            this.InputMaterial.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputMaterial.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputMaterial.LocationFloat = new DevExpress.Utils.PointFloat(10.00021F, 25.20087F);
            this.InputMaterial.Multiline = true;
            this.InputMaterial.Name = "InputMaterial";
            this.InputMaterial.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputMaterial.SizeF = new System.Drawing.SizeF(205.3532F, 22.99994F);
            this.InputMaterial.StylePriority.UseBorders = false;
            this.InputMaterial.StylePriority.UseFont = false;
            this.InputMaterial.StylePriority.UseTextAlignment = false;
            this.InputMaterial.Text = "InputMaterial";
            this.InputMaterial.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // TrackerSizePanel
            // 
            this.TrackerSizePanel.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerSizePanel.CanGrow = false;
            this.TrackerSizePanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.TrackerText27,
            this.TrackerText21,
            this.TrackerText16,
            this.TrackerText8,
            this.TrackerImage27,
            this.TrackerImage21,
            this.TrackerImage16,
            this.TrackerImage8});
            this.TrackerSizePanel.LocationFloat = new DevExpress.Utils.PointFloat(10F, 48.20081F);
            this.TrackerSizePanel.Name = "TrackerSizePanel";
            this.TrackerSizePanel.SizeF = new System.Drawing.SizeF(335.5899F, 119.8957F);
            this.TrackerSizePanel.StylePriority.UseBorders = false;
            // 
            // TrackerText27
            // 
            this.TrackerText27.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerText27.Font = new System.Drawing.Font("Times New Roman", 9F);
            this.TrackerText27.ForeColor = System.Drawing.Color.Red;
            this.TrackerText27.LocationFloat = new DevExpress.Utils.PointFloat(225.0002F, 99.4574F);
            this.TrackerText27.Multiline = true;
            this.TrackerText27.Name = "TrackerText27";
            this.TrackerText27.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TrackerText27.SizeF = new System.Drawing.SizeF(94.99994F, 17.62305F);
            this.TrackerText27.StylePriority.UseBorders = false;
            this.TrackerText27.StylePriority.UseFont = false;
            this.TrackerText27.StylePriority.UseForeColor = false;
            this.TrackerText27.StylePriority.UseTextAlignment = false;
            this.TrackerText27.Text = "27mm\r\n";
            this.TrackerText27.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TrackerText21
            // 
            this.TrackerText21.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerText21.Font = new System.Drawing.Font("Times New Roman", 9F);
            this.TrackerText21.ForeColor = System.Drawing.Color.Red;
            this.TrackerText21.LocationFloat = new DevExpress.Utils.PointFloat(135.0001F, 99.4574F);
            this.TrackerText21.Multiline = true;
            this.TrackerText21.Name = "TrackerText21";
            this.TrackerText21.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TrackerText21.SizeF = new System.Drawing.SizeF(80F, 17.62305F);
            this.TrackerText21.StylePriority.UseBorders = false;
            this.TrackerText21.StylePriority.UseFont = false;
            this.TrackerText21.StylePriority.UseForeColor = false;
            this.TrackerText21.StylePriority.UseTextAlignment = false;
            this.TrackerText21.Text = "21mm\r\n";
            this.TrackerText21.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TrackerText16
            // 
            this.TrackerText16.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerText16.Font = new System.Drawing.Font("Times New Roman", 9F);
            this.TrackerText16.ForeColor = System.Drawing.Color.Red;
            this.TrackerText16.LocationFloat = new DevExpress.Utils.PointFloat(60.00003F, 99.4574F);
            this.TrackerText16.Multiline = true;
            this.TrackerText16.Name = "TrackerText16";
            this.TrackerText16.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TrackerText16.SizeF = new System.Drawing.SizeF(65F, 18.90521F);
            this.TrackerText16.StylePriority.UseBorders = false;
            this.TrackerText16.StylePriority.UseFont = false;
            this.TrackerText16.StylePriority.UseForeColor = false;
            this.TrackerText16.StylePriority.UseTextAlignment = false;
            this.TrackerText16.Text = "16mm\r\n";
            this.TrackerText16.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TrackerText8
            // 
            this.TrackerText8.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerText8.Font = new System.Drawing.Font("Times New Roman", 9F);
            this.TrackerText8.ForeColor = System.Drawing.Color.Red;
            this.TrackerText8.LocationFloat = new DevExpress.Utils.PointFloat(0.000213623F, 99.4574F);
            this.TrackerText8.Multiline = true;
            this.TrackerText8.Name = "TrackerText8";
            this.TrackerText8.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TrackerText8.SizeF = new System.Drawing.SizeF(49.99988F, 18.90521F);
            this.TrackerText8.StylePriority.UseBorders = false;
            this.TrackerText8.StylePriority.UseFont = false;
            this.TrackerText8.StylePriority.UseForeColor = false;
            this.TrackerText8.StylePriority.UseTextAlignment = false;
            this.TrackerText8.Text = "8mm\r\n";
            this.TrackerText8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // TrackerImage27
            // 
            this.TrackerImage27.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerImage27.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Tracker_27_NOK), true);
            this.TrackerImage27.LocationFloat = new DevExpress.Utils.PointFloat(225.0001F, 4.457336F);
            this.TrackerImage27.Name = "TrackerImage27";
            this.TrackerImage27.SizeF = new System.Drawing.SizeF(95F, 95F);
            this.TrackerImage27.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.TrackerImage27.StylePriority.UseBorders = false;
            // 
            // TrackerImage21
            // 
            this.TrackerImage21.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerImage21.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Tracker_21_NOK), true);
            this.TrackerImage21.LocationFloat = new DevExpress.Utils.PointFloat(135.0001F, 19.4574F);
            this.TrackerImage21.Name = "TrackerImage21";
            this.TrackerImage21.SizeF = new System.Drawing.SizeF(80F, 80F);
            this.TrackerImage21.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.TrackerImage21.StylePriority.UseBorders = false;
            // 
            // TrackerImage16
            // 
            this.TrackerImage16.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerImage16.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Tracker_16_NOK), true);
            this.TrackerImage16.LocationFloat = new DevExpress.Utils.PointFloat(60.00003F, 34.45734F);
            this.TrackerImage16.Name = "TrackerImage16";
            this.TrackerImage16.SizeF = new System.Drawing.SizeF(65F, 65F);
            this.TrackerImage16.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.TrackerImage16.StylePriority.UseBorders = false;
            // 
            // TrackerImage8
            // 
            this.TrackerImage8.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerImage8.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Tracker_08_NOK), true);
            this.TrackerImage8.LocationFloat = new DevExpress.Utils.PointFloat(0F, 49.45734F);
            this.TrackerImage8.Name = "TrackerImage8";
            this.TrackerImage8.SizeF = new System.Drawing.SizeF(50F, 50F);
            this.TrackerImage8.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.TrackerImage8.StylePriority.UseBorders = false;
            // 
            // TrackerText
            // 
            this.TrackerText.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TrackerText.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TrackerText.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.TrackerText.Multiline = true;
            this.TrackerText.Name = "TrackerText";
            this.TrackerText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TrackerText.SizeF = new System.Drawing.SizeF(135F, 17.68903F);
            this.TrackerText.StylePriority.UseBorders = false;
            this.TrackerText.StylePriority.UseFont = false;
            this.TrackerText.StylePriority.UseTextAlignment = false;
            this.TrackerText.Text = "Tracker";
            this.TrackerText.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LightingPanel
            // 
            this.LightingPanel.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.LightingPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.InputLightCount,
            this.InputFlux,
            this.LightingImagePanel,
            this.LightingText});
            this.LightingPanel.LocationFloat = new DevExpress.Utils.PointFloat(1.563333F, 737.491F);
            this.LightingPanel.Name = "LightingPanel";
            this.LightingPanel.SizeF = new System.Drawing.SizeF(756F, 139.4727F);
            this.LightingPanel.StylePriority.UseBorders = false;
            // 
            // InputLightCount
            // 
            this.InputLightCount.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputLightCount.CanGrow = false;
            this.InputLightCount.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputLightCount.LocationFloat = new DevExpress.Utils.PointFloat(535.0318F, 22.74518F);
            this.InputLightCount.Multiline = true;
            this.InputLightCount.Name = "InputLightCount";
            this.InputLightCount.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputLightCount.SizeF = new System.Drawing.SizeF(200.5897F, 25.60425F);
            this.InputLightCount.StylePriority.UseBorders = false;
            this.InputLightCount.StylePriority.UseFont = false;
            this.InputLightCount.StylePriority.UseTextAlignment = false;
            this.InputLightCount.Text = "0";
            this.InputLightCount.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // InputFlux
            // 
            this.InputFlux.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputFlux.CanGrow = false;
            this.InputFlux.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputFlux.LocationFloat = new DevExpress.Utils.PointFloat(534.4365F, 48.34943F);
            this.InputFlux.Multiline = true;
            this.InputFlux.Name = "InputFlux";
            this.InputFlux.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputFlux.SizeF = new System.Drawing.SizeF(201.1851F, 28.40356F);
            this.InputFlux.StylePriority.UseBorders = false;
            this.InputFlux.StylePriority.UseFont = false;
            this.InputFlux.StylePriority.UseTextAlignment = false;
            this.InputFlux.Text = "0.00";
            this.InputFlux.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // LightingImagePanel
            // 
            this.LightingImagePanel.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.LightingImagePanel.CanGrow = false;
            this.LightingImagePanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LightingTextComboBar,
            this.LightingTextLEDRound,
            this.LightingTextLEDSpot,
            this.LightingTextLEDFlood,
            this.LightingImageComboBar,
            this.LightingImageLEDRound,
            this.LightingImageLEDSpot,
            this.LightingImageLEDFlood});
            this.LightingImagePanel.LocationFloat = new DevExpress.Utils.PointFloat(14.83821F, 22.74524F);
            this.LightingImagePanel.Name = "LightingImagePanel";
            this.LightingImagePanel.SizeF = new System.Drawing.SizeF(483.0859F, 106.7275F);
            this.LightingImagePanel.StylePriority.UseBorders = false;
            // 
            // LightingTextComboBar
            // 
            this.LightingTextComboBar.CanGrow = false;
            this.LightingTextComboBar.Font = new System.Drawing.Font("Times New Roman", 11F);
            this.LightingTextComboBar.ForeColor = System.Drawing.Color.Red;
            this.LightingTextComboBar.LocationFloat = new DevExpress.Utils.PointFloat(385.2964F, 73.90149F);
            this.LightingTextComboBar.Multiline = true;
            this.LightingTextComboBar.Name = "LightingTextComboBar";
            this.LightingTextComboBar.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LightingTextComboBar.SizeF = new System.Drawing.SizeF(81.60379F, 26.09851F);
            this.LightingTextComboBar.StylePriority.UseFont = false;
            this.LightingTextComboBar.StylePriority.UseForeColor = false;
            this.LightingTextComboBar.StylePriority.UseTextAlignment = false;
            this.LightingTextComboBar.Text = "2x10 Spot";
            this.LightingTextComboBar.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LightingTextLEDRound
            // 
            this.LightingTextLEDRound.CanGrow = false;
            this.LightingTextLEDRound.Font = new System.Drawing.Font("Times New Roman", 11F);
            this.LightingTextLEDRound.ForeColor = System.Drawing.Color.Red;
            this.LightingTextLEDRound.LocationFloat = new DevExpress.Utils.PointFloat(264.9712F, 74.57196F);
            this.LightingTextLEDRound.Multiline = true;
            this.LightingTextLEDRound.Name = "LightingTextLEDRound";
            this.LightingTextLEDRound.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LightingTextLEDRound.SizeF = new System.Drawing.SizeF(83.11453F, 26.09851F);
            this.LightingTextLEDRound.StylePriority.UseFont = false;
            this.LightingTextLEDRound.StylePriority.UseForeColor = false;
            this.LightingTextLEDRound.StylePriority.UseTextAlignment = false;
            this.LightingTextLEDRound.Text = "100 Spot";
            this.LightingTextLEDRound.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LightingTextLEDSpot
            // 
            this.LightingTextLEDSpot.CanGrow = false;
            this.LightingTextLEDSpot.Font = new System.Drawing.Font("Times New Roman", 11F);
            this.LightingTextLEDSpot.ForeColor = System.Drawing.Color.Red;
            this.LightingTextLEDSpot.LocationFloat = new DevExpress.Utils.PointFloat(142.1571F, 74.00006F);
            this.LightingTextLEDSpot.Multiline = true;
            this.LightingTextLEDSpot.Name = "LightingTextLEDSpot";
            this.LightingTextLEDSpot.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LightingTextLEDSpot.SizeF = new System.Drawing.SizeF(100.2101F, 26.09851F);
            this.LightingTextLEDSpot.StylePriority.UseFont = false;
            this.LightingTextLEDSpot.StylePriority.UseForeColor = false;
            this.LightingTextLEDSpot.StylePriority.UseTextAlignment = false;
            this.LightingTextLEDSpot.Text = "2x3 Spot";
            this.LightingTextLEDSpot.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LightingTextLEDFlood
            // 
            this.LightingTextLEDFlood.CanGrow = false;
            this.LightingTextLEDFlood.Font = new System.Drawing.Font("Times New Roman", 11F);
            this.LightingTextLEDFlood.ForeColor = System.Drawing.Color.Red;
            this.LightingTextLEDFlood.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 74.00006F);
            this.LightingTextLEDFlood.Multiline = true;
            this.LightingTextLEDFlood.Name = "LightingTextLEDFlood";
            this.LightingTextLEDFlood.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LightingTextLEDFlood.SizeF = new System.Drawing.SizeF(99.99999F, 26.09851F);
            this.LightingTextLEDFlood.StylePriority.UseFont = false;
            this.LightingTextLEDFlood.StylePriority.UseForeColor = false;
            this.LightingTextLEDFlood.StylePriority.UseTextAlignment = false;
            this.LightingTextLEDFlood.Text = "2x3 Flood";
            this.LightingTextLEDFlood.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // LightingImageComboBar
            // 
            this.LightingImageComboBar.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Led_20S_NOK), true);
            this.LightingImageComboBar.LocationFloat = new DevExpress.Utils.PointFloat(385.2965F, 0F);
            this.LightingImageComboBar.Name = "LightingImageComboBar";
            this.LightingImageComboBar.SizeF = new System.Drawing.SizeF(81.60364F, 73.90143F);
            this.LightingImageComboBar.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LightingImageComboBar.StylePriority.UseBorderColor = false;
            this.LightingImageComboBar.StylePriority.UseBorderWidth = false;
            // 
            // LightingImageLEDRound
            // 
            this.LightingImageLEDRound.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Led_100S_NOK), true);
            this.LightingImageLEDRound.LocationFloat = new DevExpress.Utils.PointFloat(264.9712F, 0.5720825F);
            this.LightingImageLEDRound.Name = "LightingImageLEDRound";
            this.LightingImageLEDRound.SizeF = new System.Drawing.SizeF(83.11456F, 74F);
            this.LightingImageLEDRound.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LightingImageLEDRound.StylePriority.UseBorderColor = false;
            this.LightingImageLEDRound.StylePriority.UseBorderWidth = false;
            // 
            // LightingImageLEDSpot
            // 
            this.LightingImageLEDSpot.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Led_6S_NOK), true);
            this.LightingImageLEDSpot.LocationFloat = new DevExpress.Utils.PointFloat(139.9999F, 0F);
            this.LightingImageLEDSpot.Name = "LightingImageLEDSpot";
            this.LightingImageLEDSpot.SizeF = new System.Drawing.SizeF(102.3674F, 73.90143F);
            this.LightingImageLEDSpot.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LightingImageLEDSpot.StylePriority.UseBorderColor = false;
            this.LightingImageLEDSpot.StylePriority.UseBorderWidth = false;
            // 
            // LightingImageLEDFlood
            // 
            this.LightingImageLEDFlood.BorderWidth = 2F;
            this.LightingImageLEDFlood.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Led_6F_NOK), true);
            this.LightingImageLEDFlood.LocationFloat = new DevExpress.Utils.PointFloat(10.00001F, 0F);
            this.LightingImageLEDFlood.Name = "LightingImageLEDFlood";
            this.LightingImageLEDFlood.SizeF = new System.Drawing.SizeF(100F, 73.90149F);
            this.LightingImageLEDFlood.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.LightingImageLEDFlood.StylePriority.UseBorderColor = false;
            this.LightingImageLEDFlood.StylePriority.UseBorderWidth = false;
            // 
            // LightingText
            // 
            this.LightingText.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.LightingText.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LightingText.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.LightingText.Multiline = true;
            this.LightingText.Name = "LightingText";
            this.LightingText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.LightingText.SizeF = new System.Drawing.SizeF(236.657F, 17.48242F);
            this.LightingText.StylePriority.UseBorders = false;
            this.LightingText.StylePriority.UseFont = false;
            this.LightingText.StylePriority.UseTextAlignment = false;
            this.LightingText.Text = "Lighting";
            this.LightingText.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // CameraTiltPanel
            // 
            this.CameraTiltPanel.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.CameraTiltPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.TiltLegend,
            this.xrPictureBox2,
            this.InputTilt,
            this.xrPictureBox1,
            this.CameraTiltText});
            this.CameraTiltPanel.LocationFloat = new DevExpress.Utils.PointFloat(391.5956F, 341.2086F);
            this.CameraTiltPanel.Name = "CameraTiltPanel";
            this.CameraTiltPanel.SizeF = new System.Drawing.SizeF(364.4047F, 185.135F);
            this.CameraTiltPanel.StylePriority.UseBorders = false;
            // 
            // TiltLegend
            // 
            this.TiltLegend.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.TiltLegend.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.TiltLegend.LocationFloat = new DevExpress.Utils.PointFloat(151.369F, 59.86795F);
            this.TiltLegend.Multiline = true;
            this.TiltLegend.Name = "TiltLegend";
            this.TiltLegend.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TiltLegend.SizeF = new System.Drawing.SizeF(207.1309F, 29.24997F);
            this.TiltLegend.StylePriority.UseBorders = false;
            this.TiltLegend.StylePriority.UseFont = false;
            this.TiltLegend.StylePriority.UseTextAlignment = false;
            this.TiltLegend.Text = "TiltLegend\t";
            this.TiltLegend.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // xrPictureBox2
            // 
            this.xrPictureBox2.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrPictureBox2.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Camera_Tilt_Detail_White), true);
            this.xrPictureBox2.LocationFloat = new DevExpress.Utils.PointFloat(195.5069F, 95.16547F);
            this.xrPictureBox2.Name = "xrPictureBox2";
            this.xrPictureBox2.SizeF = new System.Drawing.SizeF(89.53113F, 84.01709F);
            this.xrPictureBox2.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.xrPictureBox2.StylePriority.UseBorders = false;
            // 
            // InputTilt
            // 
            this.InputTilt.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.InputTilt.Font = new System.Drawing.Font("Times New Roman", 11.25F);
            this.InputTilt.LocationFloat = new DevExpress.Utils.PointFloat(151.369F, 36.86801F);
            this.InputTilt.Multiline = true;
            this.InputTilt.Name = "InputTilt";
            this.InputTilt.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.InputTilt.SizeF = new System.Drawing.SizeF(203.0356F, 22.99994F);
            this.InputTilt.StylePriority.UseBorders = false;
            this.InputTilt.StylePriority.UseFont = false;
            this.InputTilt.StylePriority.UseTextAlignment = false;
            this.InputTilt.Text = "InputTilt";
            this.InputTilt.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // xrPictureBox1
            // 
            this.xrPictureBox1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrPictureBox1.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Camera_Tilt_White), true);
            this.xrPictureBox1.LocationFloat = new DevExpress.Utils.PointFloat(12.25964F, 39.86499F);
            this.xrPictureBox1.Name = "xrPictureBox1";
            this.xrPictureBox1.SizeF = new System.Drawing.SizeF(139.1094F, 139.3176F);
            this.xrPictureBox1.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            this.xrPictureBox1.StylePriority.UseBorders = false;
            // 
            // CameraTiltText
            // 
            this.CameraTiltText.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.CameraTiltText.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CameraTiltText.LocationFloat = new DevExpress.Utils.PointFloat(0.0001220703F, 0F);
            this.CameraTiltText.Multiline = true;
            this.CameraTiltText.Name = "CameraTiltText";
            this.CameraTiltText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.CameraTiltText.SizeF = new System.Drawing.SizeF(151.369F, 17.68906F);
            this.CameraTiltText.StylePriority.UseBorders = false;
            this.CameraTiltText.StylePriority.UseFont = false;
            this.CameraTiltText.StylePriority.UseTextAlignment = false;
            this.CameraTiltText.Text = "Camera Tilt";
            this.CameraTiltText.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // BarLengthPanel
            // 
            this.BarLengthPanel.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.BarLengthPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.BarText2,
            this.BarText1,
            this.BarText6,
            this.BarImage2,
            this.BarLengthText});
            this.BarLengthPanel.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
            new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Borders", "\'All\'" +
            "\n")});
            this.BarLengthPanel.LocationFloat = new DevExpress.Utils.PointFloat(0.6253492F, 341.2086F);
            this.BarLengthPanel.Name = "BarLengthPanel";
            this.BarLengthPanel.SizeF = new System.Drawing.SizeF(381.8556F, 185.135F);
            this.BarLengthPanel.StylePriority.UseBorders = false;
            // 
            // BarText2
            // 
            this.BarText2.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.BarText2.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.BarText2.ForeColor = System.Drawing.Color.Red;
            this.BarText2.LocationFloat = new DevExpress.Utils.PointFloat(233.4727F, 36.86792F);
            this.BarText2.Multiline = true;
            this.BarText2.Name = "BarText2";
            this.BarText2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.BarText2.SizeF = new System.Drawing.SizeF(41.46057F, 23F);
            this.BarText2.StylePriority.UseBorders = false;
            this.BarText2.StylePriority.UseFont = false;
            this.BarText2.StylePriority.UseForeColor = false;
            this.BarText2.StylePriority.UseTextAlignment = false;
            this.BarText2.Text = "2.0 m";
            this.BarText2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // BarText1
            // 
            this.BarText1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.BarText1.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.BarText1.ForeColor = System.Drawing.Color.Red;
            this.BarText1.LocationFloat = new DevExpress.Utils.PointFloat(176.6642F, 36.86792F);
            this.BarText1.Multiline = true;
            this.BarText1.Name = "BarText1";
            this.BarText1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.BarText1.SizeF = new System.Drawing.SizeF(41.46063F, 23F);
            this.BarText1.StylePriority.UseBorders = false;
            this.BarText1.StylePriority.UseFont = false;
            this.BarText1.StylePriority.UseForeColor = false;
            this.BarText1.StylePriority.UseTextAlignment = false;
            this.BarText1.Text = "1.0 m";
            this.BarText1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // BarText6
            // 
            this.BarText6.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.BarText6.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.BarText6.ForeColor = System.Drawing.Color.Red;
            this.BarText6.LocationFloat = new DevExpress.Utils.PointFloat(114.5059F, 36.86792F);
            this.BarText6.Multiline = true;
            this.BarText6.Name = "BarText6";
            this.BarText6.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.BarText6.SizeF = new System.Drawing.SizeF(41.46057F, 23F);
            this.BarText6.StylePriority.UseBorders = false;
            this.BarText6.StylePriority.UseFont = false;
            this.BarText6.StylePriority.UseForeColor = false;
            this.BarText6.StylePriority.UseTextAlignment = false;
            this.BarText6.Text = "0.6 m";
            this.BarText6.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // BarImage2
            // 
            this.BarImage2.BorderColor = System.Drawing.Color.Red;
            this.BarImage2.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.BarImage2.BorderWidth = 2F;
            this.BarImage2.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Bar_Length_White), true);
            this.BarImage2.LocationFloat = new DevExpress.Utils.PointFloat(10F, 59.86798F);
            this.BarImage2.Name = "BarImage2";
            this.BarImage2.SizeF = new System.Drawing.SizeF(362.481F, 115.267F);
            this.BarImage2.Sizing = DevExpress.XtraPrinting.ImageSizeMode.StretchImage;
            this.BarImage2.StylePriority.UseBorderColor = false;
            this.BarImage2.StylePriority.UseBorders = false;
            this.BarImage2.StylePriority.UseBorderWidth = false;
            // 
            // BarLengthText
            // 
            this.BarLengthText.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.BarLengthText.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BarLengthText.LocationFloat = new DevExpress.Utils.PointFloat(0.9379625F, 0F);
            this.BarLengthText.Multiline = true;
            this.BarLengthText.Name = "BarLengthText";
            this.BarLengthText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.BarLengthText.SizeF = new System.Drawing.SizeF(166.8999F, 17.68896F);
            this.BarLengthText.StylePriority.UseBorders = false;
            this.BarLengthText.StylePriority.UseFont = false;
            this.BarLengthText.StylePriority.UseTextAlignment = false;
            this.BarLengthText.Text = "Bar Length";
            this.BarLengthText.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // MeasurementDetailPanel
            // 
            this.MeasurementDetailPanel.Borders = DevExpress.XtraPrinting.BorderSide.All;
            this.MeasurementDetailPanel.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrLabel5,
            this.InputComment,
            this.HeaderTitle});
            this.MeasurementDetailPanel.LocationFloat = new DevExpress.Utils.PointFloat(0F, 201.746F);
            this.MeasurementDetailPanel.Name = "MeasurementDetailPanel";
            this.MeasurementDetailPanel.SizeF = new System.Drawing.SizeF(382.481F, 129.0607F);
            this.MeasurementDetailPanel.StylePriority.UseBorders = false;
            // 
            // xrLabel5
            // 
            this.xrLabel5.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.xrLabel5.Font = new System.Drawing.Font("Zilap Orion", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.xrLabel5.LocationFloat = new DevExpress.Utils.PointFloat(1.563334F, 0F);
            this.xrLabel5.Multiline = true;
            this.xrLabel5.Name = "xrLabel5";
            this.xrLabel5.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel5.SizeF = new System.Drawing.SizeF(202.1739F, 17.68903F);
            this.xrLabel5.StylePriority.UseBorders = false;
            this.xrLabel5.StylePriority.UseFont = false;
            this.xrLabel5.StylePriority.UseTextAlignment = false;
            this.xrLabel5.Text = "USER Info";
            this.xrLabel5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // PersepectiveImage
            // 
            this.PersepectiveImage.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Camera_Assembly_White), true);
            this.PersepectiveImage.LocationFloat = new DevExpress.Utils.PointFloat(0.0001406058F, 0F);
            this.PersepectiveImage.Name = "PersepectiveImage";
            this.PersepectiveImage.SizeF = new System.Drawing.SizeF(756F, 201.746F);
            this.PersepectiveImage.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // EnvPerspView
            // 
            this.EnvPerspView.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((System.Drawing.Image)(PellaRen.Common.Properties.Resources.Env_View_Persp), true);
            this.EnvPerspView.LocationFloat = new DevExpress.Utils.PointFloat(3.72053F, 1357.611F);
            this.EnvPerspView.Name = "EnvPerspView";
            this.EnvPerspView.SizeF = new System.Drawing.SizeF(324.0564F, 349.9771F);
            this.EnvPerspView.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;
            // 
            // EnvironmentReport
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.Detail});
            this.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            this.Margins = new System.Drawing.Printing.Margins(43, 0, 102, 59);
            this.Tag = "InputTopCamDistance";
            this.Version = "22.1";
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        #endregion
    }
}
