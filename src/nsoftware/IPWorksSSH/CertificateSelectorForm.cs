/*
 * Dialog for picking a certificate or key, built on CertificateFormBase. The chosen handle is kept
 * in Cert, and the designer method fills the dialog's controls from localized resources.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Sftp;

namespace nsoftware.IPWorksSSH {
    internal class CertificateSelectorForm : Sftp.CertificateFormBase {

        /// <summary>
        /// Cert is set before the controls are built.
        /// </summary>
        public CertificateSelectorForm(Sftp.CertificateHandle2 certificate, bool requirePrivKey) : base(requirePrivKey)  {
            Cert = certificate;
            InitializeComponent();
        }

        public Sftp.CertificateHandle2 Cert
        {
            get { return this.certificate; }
            set { this.certificate = value; }
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CertificateSelectorForm));
            _xNA.SuspendLayout();
            _or.SuspendLayout();
            _MgA.SuspendLayout();
            _ERC.SuspendLayout();
            _hMd.SuspendLayout();
            _gFc.SuspendLayout();
            _DhB.SuspendLayout();
            _3s.SuspendLayout();
            _gRd.SuspendLayout();
            _W7B.SuspendLayout();
            _tn.SuspendLayout();
            _QC.SuspendLayout();
            _HDb.SuspendLayout();
            _9FC.SuspendLayout();
            _3hb.SuspendLayout();
            _dod.SuspendLayout();
            _he.SuspendLayout();
            _d3B.SuspendLayout();
            _oVd.SuspendLayout();
            _zD.SuspendLayout();
            _YKB.SuspendLayout();
            _Etb.SuspendLayout();
            _DOd.SuspendLayout();
            this.SuspendLayout();
            // 
            // ckbPFXShowPSW
            // 
            _yyC.AccessibleDescription = null;
            _yyC.AccessibleName = null;
            resources.ApplyResources(_yyC, "ckbPFXShowPSW");
            _yyC.BackgroundImage = null;
            _yyC.Font = null;
            // 
            // bCancel
            // 
            _1JA.AccessibleDescription = null;
            _1JA.AccessibleName = null;
            resources.ApplyResources(_1JA, "bCancel");
            _1JA.BackgroundImage = null;
            _1JA.Font = null;
            // 
            // bOK
            // 
            _LGC.AccessibleDescription = null;
            _LGC.AccessibleName = null;
            resources.ApplyResources(_LGC, "bOK");
            _LGC.BackgroundImage = null;
            _LGC.Font = null;
            // 
            // bClear
            // 
            _dnc.AccessibleDescription = null;
            _dnc.AccessibleName = null;
            resources.ApplyResources(_dnc, "bClear");
            _dnc.BackgroundImage = null;
            _dnc.Font = null;
            // 
            // tcTabs
            // 
            _xNA.AccessibleDescription = null;
            _xNA.AccessibleName = null;
            resources.ApplyResources(_xNA, "tcTabs");
            _xNA.BackgroundImage = null;
            _xNA.Font = null;
            // 
            // tpSystemStore
            // 
            _or.AccessibleDescription = null;
            _or.AccessibleName = null;
            resources.ApplyResources(_or, "tpSystemStore");
            _or.BackgroundImage = null;
            _or.Font = null;
            // 
            // tpUserStore
            // 
            _MgA.AccessibleDescription = null;
            _MgA.AccessibleName = null;
            resources.ApplyResources(_MgA, "tpUserStore");
            _MgA.BackgroundImage = null;
            _MgA.Font = null;
            // 
            // tpPFXStore
            // 
            _ERC.AccessibleDescription = null;
            _ERC.AccessibleName = null;
            resources.ApplyResources(_ERC, "tpPFXStore");
            _ERC.BackgroundImage = null;
            _ERC.Font = null;
            // 
            // tpPEMStore
            // 
            _hMd.AccessibleDescription = null;
            _hMd.AccessibleName = null;
            resources.ApplyResources(_hMd, "tpPEMStore");
            _hMd.BackgroundImage = null;
            _hMd.Font = null;
            // 
            // tpPPKStore
            // 
            _gFc.AccessibleDescription = null;
            _gFc.AccessibleName = null;
            resources.ApplyResources(_gFc, "tpPPKStore");
            _gFc.BackgroundImage = null;
            _gFc.Font = null;
            // 
            // tpPublicKey
            // 
            _DhB.AccessibleDescription = null;
            _DhB.AccessibleName = null;
            resources.ApplyResources(_DhB, "tpPublicKey");
            _DhB.BackgroundImage = null;
            _DhB.Font = null;
            // 
            // tpSSHPublicKey
            // 
            _3s.AccessibleDescription = null;
            _3s.AccessibleName = null;
            resources.ApplyResources(_3s, "tpSSHPublicKey");
            _3s.BackgroundImage = null;
            _3s.Font = null;
            // 
            // gbSystemStores
            // 
            _gRd.AccessibleDescription = null;
            _gRd.AccessibleName = null;
            resources.ApplyResources(_gRd, "gbSystemStores");
            _gRd.BackgroundImage = null;
            _gRd.Font = null;
            // 
            // gbSystemCerts
            // 
            _W7B.AccessibleDescription = null;
            _W7B.AccessibleName = null;
            resources.ApplyResources(_W7B, "gbSystemCerts");
            _W7B.BackgroundImage = null;
            _W7B.Font = null;
            // 
            // cbSystemStores
            // 
            _Kt.AccessibleDescription = null;
            _Kt.AccessibleName = null;
            resources.ApplyResources(_Kt, "cbSystemStores");
            _Kt.BackgroundImage = null;
            _Kt.Font = null;
            // 
            // lvwSystemCerts
            // 
            _qBc.AccessibleDescription = null;
            _qBc.AccessibleName = null;
            resources.ApplyResources(_qBc, "lvwSystemCerts");
            _qBc.BackgroundImage = null;
            _qBc.Font = null;
            resources.ApplyResources(_X6, "chSystemCertsIssuedTo");
            resources.ApplyResources(_acC, "chSystemCertsIssuedBy");
            resources.ApplyResources(_MPc, "chSystemCertsExpiration");
            // 
            // gbUserCerts
            // 
            _tn.AccessibleDescription = null;
            _tn.AccessibleName = null;
            resources.ApplyResources(_tn, "gbUserCerts");
            _tn.BackgroundImage = null;
            _tn.Font = null;
            // 
            // lvwUserCerts
            // 
            _dOA.AccessibleDescription = null;
            _dOA.AccessibleName = null;
            resources.ApplyResources(_dOA, "lvwUserCerts");
            _dOA.BackgroundImage = null;
            _dOA.Font = null;
            resources.ApplyResources(_QHc, "chUserCertsIssuedTo");
            resources.ApplyResources(_0T, "chUserCertsIssuedBy");
            resources.ApplyResources(_6ib, "chUserCertsExpiration");
            // 
            // gbUserStores
            // 
            _QC.AccessibleDescription = null;
            _QC.AccessibleName = null;
            resources.ApplyResources(_QC, "gbUserStores");
            _QC.BackgroundImage = null;
            _QC.Font = null;
            // 
            // cbUserStores
            // 
            _8T.AccessibleDescription = null;
            _8T.AccessibleName = null;
            resources.ApplyResources(_8T, "cbUserStores");
            _8T.BackgroundImage = null;
            _8T.Font = null;
            // 
            // gbUser
            // 
            _HDb.AccessibleDescription = null;
            _HDb.AccessibleName = null;
            resources.ApplyResources(_HDb, "gbUser");
            _HDb.BackgroundImage = null;
            _HDb.Font = null;
            // 
            // gbPFXCertificates
            // 
            _9FC.AccessibleDescription = null;
            _9FC.AccessibleName = null;
            resources.ApplyResources(_9FC, "gbPFXCertificates");
            _9FC.BackgroundImage = null;
            _9FC.Font = null;
            // 
            // lvwPFXCerts
            // 
            _zub.AccessibleDescription = null;
            _zub.AccessibleName = null;
            resources.ApplyResources(_zub, "lvwPFXCerts");
            _zub.BackgroundImage = null;
            _zub.Font = null;
            resources.ApplyResources(_xrC, "chPFXCertsIssuedTo");
            resources.ApplyResources(_ajA, "chPFXCertsIssuedBy");
            resources.ApplyResources(_s4, "chPFXCertsExpiration");
            // 
            // gbPFXStore
            // 
            _3hb.AccessibleDescription = null;
            _3hb.AccessibleName = null;
            resources.ApplyResources(_3hb, "gbPFXStore");
            _3hb.BackgroundImage = null;
            _3hb.Font = null;
            // 
            // bBrowseOpenPFX
            // 
            _DVc.AccessibleDescription = null;
            _DVc.AccessibleName = null;
            resources.ApplyResources(_DVc, "bBrowseOpenPFX");
            _DVc.BackgroundImage = null;
            _DVc.Font = null;
            // 
            // gbPEMData
            // 
            _dod.AccessibleDescription = null;
            _dod.AccessibleName = null;
            resources.ApplyResources(_dod, "gbPEMData");
            _dod.BackgroundImage = null;
            _dod.Font = null;
            // 
            // tbPEMData
            // 
            _xSC.AccessibleDescription = null;
            _xSC.AccessibleName = null;
            resources.ApplyResources(_xSC, "tbPEMData");
            _xSC.BackgroundImage = null;
            _xSC.Font = null;
            // 
            // gbPPKData
            // 
            _he.AccessibleDescription = null;
            _he.AccessibleName = null;
            resources.ApplyResources(_he, "gbPPKData");
            _he.BackgroundImage = null;
            _he.Font = null;
            // 
            // tbPPKData
            // 
            _k8b.AccessibleDescription = null;
            _k8b.AccessibleName = null;
            resources.ApplyResources(_k8b, "tbPPKData");
            _k8b.BackgroundImage = null;
            _k8b.Font = null;
            // 
            // tbPFXFile
            // 
            _THA.AccessibleDescription = null;
            _THA.AccessibleName = null;
            resources.ApplyResources(_THA, "tbPFXFile");
            _THA.BackgroundImage = null;
            _THA.Font = null;
            // 
            // gbPublicKeyData
            // 
            _d3B.AccessibleDescription = null;
            _d3B.AccessibleName = null;
            resources.ApplyResources(_d3B, "gbPublicKeyData");
            _d3B.BackgroundImage = null;
            _d3B.Font = null;
            // 
            // tbPublicKeyData
            // 
            _HWC.AccessibleDescription = null;
            _HWC.AccessibleName = null;
            resources.ApplyResources(_HWC, "tbPublicKeyData");
            _HWC.BackgroundImage = null;
            _HWC.Font = null;
            // 
            // gbPublicKey
            // 
            _oVd.AccessibleDescription = null;
            _oVd.AccessibleName = null;
            resources.ApplyResources(_oVd, "gbPublicKey");
            _oVd.BackgroundImage = null;
            _oVd.Font = null;
            // 
            // bOpenPublicKey
            // 
            _f3b.AccessibleDescription = null;
            _f3b.AccessibleName = null;
            resources.ApplyResources(_f3b, "bOpenPublicKey");
            _f3b.BackgroundImage = null;
            _f3b.Font = null;
            // 
            // bBrowsePublicKey
            // 
            _UT.AccessibleDescription = null;
            _UT.AccessibleName = null;
            resources.ApplyResources(_UT, "bBrowsePublicKey");
            _UT.BackgroundImage = null;
            _UT.Font = null;
            // 
            // tbPublicKeyFile
            // 
            _hTB.AccessibleDescription = null;
            _hTB.AccessibleName = null;
            resources.ApplyResources(_hTB, "tbPublicKeyFile");
            _hTB.BackgroundImage = null;
            _hTB.Font = null;
            // 
            // ofdBrowse
            // 
            resources.ApplyResources(_fIb, "ofdBrowse");
            // 
            // lblCurrentUser
            // 
            _Sj.AccessibleDescription = null;
            _Sj.AccessibleName = null;
            resources.ApplyResources(_Sj, "lblCurrentUser");
            _Sj.Font = null;
            // 
            // bChangeUser
            // 
            _75b.AccessibleDescription = null;
            _75b.AccessibleName = null;
            resources.ApplyResources(_75b, "bChangeUser");
            _75b.BackgroundImage = null;
            _75b.Font = null;
            // 
            // lblPFXPassword
            // 
            _FXb.AccessibleDescription = null;
            _FXb.AccessibleName = null;
            resources.ApplyResources(_FXb, "lblPFXPassword");
            _FXb.Font = null;
            // 
            // tbPFXPassword
            // 
            _02.AccessibleDescription = null;
            _02.AccessibleName = null;
            resources.ApplyResources(_02, "tbPFXPassword");
            _02.BackgroundImage = null;
            _02.Font = null;
            // 
            // lblPFXFile
            // 
            _WqA.AccessibleDescription = null;
            _WqA.AccessibleName = null;
            resources.ApplyResources(_WqA, "lblPFXFile");
            _WqA.Font = null;
            // 
            // gbPEMFile
            // 
            _zD.AccessibleDescription = null;
            _zD.AccessibleName = null;
            resources.ApplyResources(_zD, "gbPEMFile");
            _zD.BackgroundImage = null;
            _zD.Font = null;
            // 
            // lblPEMPassword
            // 
            _5Ed.AccessibleDescription = null;
            _5Ed.AccessibleName = null;
            resources.ApplyResources(_5Ed, "lblPEMPassword");
            _5Ed.Font = null;
            // 
            // tbPEMPassword
            // 
            _kj.AccessibleDescription = null;
            _kj.AccessibleName = null;
            resources.ApplyResources(_kj, "tbPEMPassword");
            _kj.BackgroundImage = null;
            _kj.Font = null;
            // 
            // lblPEMFile
            // 
            _xxd.AccessibleDescription = null;
            _xxd.AccessibleName = null;
            resources.ApplyResources(_xxd, "lblPEMFile");
            _xxd.Font = null;
            // 
            // bOpenPEM
            // 
            _dqc.AccessibleDescription = null;
            _dqc.AccessibleName = null;
            resources.ApplyResources(_dqc, "bOpenPEM");
            _dqc.BackgroundImage = null;
            _dqc.Font = null;
            // 
            // tbPEMFile
            // 
            _sJd.AccessibleDescription = null;
            _sJd.AccessibleName = null;
            resources.ApplyResources(_sJd, "tbPEMFile");
            _sJd.BackgroundImage = null;
            _sJd.Font = null;
            // 
            // bBrowsePEM
            // 
            _AwC.AccessibleDescription = null;
            _AwC.AccessibleName = null;
            resources.ApplyResources(_AwC, "bBrowsePEM");
            _AwC.BackgroundImage = null;
            _AwC.Font = null;
            // 
            // gbPPKFile
            // 
            _YKB.AccessibleDescription = null;
            _YKB.AccessibleName = null;
            resources.ApplyResources(_YKB, "gbPPKFile");
            _YKB.BackgroundImage = null;
            _YKB.Font = null;
            // 
            // lblPPKPassword
            // 
            _hC.AccessibleDescription = null;
            _hC.AccessibleName = null;
            resources.ApplyResources(_hC, "lblPPKPassword");
            _hC.Font = null;
            // 
            // tbPPKPassword
            // 
            _B8B.AccessibleDescription = null;
            _B8B.AccessibleName = null;
            resources.ApplyResources(_B8B, "tbPPKPassword");
            _B8B.BackgroundImage = null;
            _B8B.Font = null;
            // 
            // lblPPKFile
            // 
            _otC.AccessibleDescription = null;
            _otC.AccessibleName = null;
            resources.ApplyResources(_otC, "lblPPKFile");
            _otC.Font = null;
            // 
            // bOpenPPK
            // 
            _PUc.AccessibleDescription = null;
            _PUc.AccessibleName = null;
            resources.ApplyResources(_PUc, "bOpenPPK");
            _PUc.BackgroundImage = null;
            _PUc.Font = null;
            // 
            // tbPPKFile
            // 
            _Z7A.AccessibleDescription = null;
            _Z7A.AccessibleName = null;
            resources.ApplyResources(_Z7A, "tbPPKFile");
            _Z7A.BackgroundImage = null;
            _Z7A.Font = null;
            // 
            // bBrowsePPK
            // 
            _9qC.AccessibleDescription = null;
            _9qC.AccessibleName = null;
            resources.ApplyResources(_9qC, "bBrowsePPK");
            _9qC.BackgroundImage = null;
            _9qC.Font = null;
            // 
            // gbSSHPublicKeyData
            // 
            _Etb.AccessibleDescription = null;
            _Etb.AccessibleName = null;
            resources.ApplyResources(_Etb, "gbSSHPublicKeyData");
            _Etb.BackgroundImage = null;
            _Etb.Font = null;
            // 
            // tbSSHPublicKeyData
            // 
            _vLB.AccessibleDescription = null;
            _vLB.AccessibleName = null;
            resources.ApplyResources(_vLB, "tbSSHPublicKeyData");
            _vLB.BackgroundImage = null;
            _vLB.Font = null;
            // 
            // gbSSHPublicKey
            // 
            _DOd.AccessibleDescription = null;
            _DOd.AccessibleName = null;
            resources.ApplyResources(_DOd, "gbSSHPublicKey");
            _DOd.BackgroundImage = null;
            _DOd.Font = null;
            // 
            // bOpenSSHPublicKey
            // 
            _JEd.AccessibleDescription = null;
            _JEd.AccessibleName = null;
            resources.ApplyResources(_JEd, "bOpenSSHPublicKey");
            _JEd.BackgroundImage = null;
            _JEd.Font = null;
            // 
            // bBrowseSSHPublicKey
            // 
            _R2c.AccessibleDescription = null;
            _R2c.AccessibleName = null;
            resources.ApplyResources(_R2c, "bBrowseSSHPublicKey");
            _R2c.BackgroundImage = null;
            _R2c.Font = null;
            // 
            // tbSSHPublicKeyFile
            // 
            _5pC.AccessibleDescription = null;
            _5pC.AccessibleName = null;
            resources.ApplyResources(_5pC, "tbSSHPublicKeyFile");
            _5pC.BackgroundImage = null;
            _5pC.Font = null;
            // 
            // CertificateSelectorForm
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Font = null;
            this.Icon = null;
            this.Name = "CertificateSelectorForm";
            _xNA.ResumeLayout(false);
            _or.ResumeLayout(false);
            _MgA.ResumeLayout(false);
            _ERC.ResumeLayout(false);
            _hMd.ResumeLayout(false);
            _gFc.ResumeLayout(false);
            _DhB.ResumeLayout(false);
            _3s.ResumeLayout(false);
            _gRd.ResumeLayout(false);
            _W7B.ResumeLayout(false);
            _tn.ResumeLayout(false);
            _QC.ResumeLayout(false);
            _HDb.ResumeLayout(false);
            _9FC.ResumeLayout(false);
            _3hb.ResumeLayout(false);
            _3hb.PerformLayout();
            _dod.ResumeLayout(false);
            _dod.PerformLayout();
            _he.ResumeLayout(false);
            _he.PerformLayout();
            _d3B.ResumeLayout(false);
            _d3B.PerformLayout();
            _oVd.ResumeLayout(false);
            _oVd.PerformLayout();
            _zD.ResumeLayout(false);
            _zD.PerformLayout();
            _YKB.ResumeLayout(false);
            _YKB.PerformLayout();
            _Etb.ResumeLayout(false);
            _Etb.PerformLayout();
            _DOd.ResumeLayout(false);
            _DOd.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
