/*
 * Asks a gateway router over UPnP to add or delete a TCP port mapping for this machine, and also
 * offers helpers that discover gateway devices, collect WAN connection control URLs and query the
 * external IP. firewallPort_openClose walks every network interface, each of its IPv4 or IPv6
 * unicast addresses and each gateway of that interface, and calls open_firewallPort or
 * close_firewallPort until one result starts with KjString.OK_PREFIX. Those two send an SSDP
 * M-SEARCH by UDP to the gateway, read its location header, download the device description, cut
 * out the controlURL that follows the wanted service type and POST a SOAP request there. Results
 * travel as strings tagged with the OK, NG or NGEX prefixes, with numeric codes after NG that
 * callers test to decide on retries. The second group chains UPnP_search, get_location and
 * getHtmlPage to fetch a description, then collectUrls_wanConnectionCtrl and getGlobalIp build on
 * it, with upnp_sendSoapAction doing the POST.
 */
using System;
using System.Text;

using System.Net.Sockets;
using System.Net;

namespace RenvoTix {
    /// <summary>
    /// UDP Socketによる、ポートフォワーディング開放要求
    /// </summary>
    class upnpClient {
        /// <summary>
        /// Optional logger; when it is null, log and eLog return at once, so the class works
        /// silently.
        /// </summary>
        private TorveNix.DbgLog _log;
        /// <summary>
        /// Working directory handed to every KjTcpIp.HttpAccess this class creates.
        /// </summary>
        private string _wkDir;
        /// <summary>
        /// When KjDir.Exists(wkDir, true) is false, the working directory falls back to
        /// KjDir.myDocDir, so _wkDir is never the rejected value.
        /// </summary>
        public upnpClient(TorveNix.DbgLog log, string wkDir) {
            _log = log;
            if (!TorveNix.KjDir.Exists(wkDir, true)) {
                wkDir = TorveNix.KjDir.myDocDir;
            }
            _wkDir = wkDir;
        }
        /// <summary>
        /// Writes normal trace lines tagged "[upnpClient]"; eLog below adds a "[!]" mark for
        /// errors.
        /// </summary>
        private void log(string str) {
            if (_log == null) {
                return;
            }
            _log.wLog("[upnpClient]" + str);
        }
        private void eLog(string str) {
            if (_log == null) {
                return;
            }
            _log.wLog("[!][upnpClient]" + str);
        }

        /// <summary>
        /// Returns true on the first gateway that accepts the request and false when no interface,
        /// address or gateway succeeds or an exception escapes. The search order is interface
        /// order, then address order, then gateway order, so the first successful combination wins
        /// and later ones are never tried.
        /// </summary>
        public bool firewallPort_openClose(bool open, int port) {
            string logTag = "[firewallPort_openClose]";
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", open=" + open + " port=" + port);

                // No filter on interface status or type is applied, so every interface reported by
                // the system is tried in turn.
                System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (System.Net.NetworkInformation.NetworkInterface nic in nics) {
                    try {
                        log(logTag + " NIC Id: " + nic.Id);
                        log(logTag + " NIC Name: " + nic.Name);
                        log(logTag + " NIC Info: " + nic.Description);
                        System.Net.NetworkInformation.IPInterfaceProperties addr0 = nic.GetIPProperties();
                        if (addr0 == null) {
                            eLog(logTag + " No IPInterfaceProperties");
                        } else {
                            System.Net.NetworkInformation.UnicastIPAddressInformationCollection addrList = addr0.UnicastAddresses;
                            // An interface with no unicast addresses only gets an error log and
                            // the loop moves on to the next interface.
                            if (addrList == null || addrList.Count < 1) {
                                eLog(logTag + " No Unicast addr");
                            } else {

                                log(logTag + " UnicastAddres数=" + addrList.Count);
                                // This first pass only logs every address; the actual attempts
                                // happen in the second loop below.
                                for (int i = 0; i < addrList.Count; i++) {
                                    log(logTag + " UnicastAddress[" + i + "]=" + addrList[i].Address.ToString()
                                        + " =" + addrList[i].Address.AddressFamily);
                                }

                                // Each address becomes the internal client sent to the gateway;
                                // the IPv6 and IPv4 cases below run the same steps and differ only
                                // in the address family they match.
                                for (int i = 0; i < addrList.Count; i++) {
                                    switch (addrList[i].Address.AddressFamily) {
                                        case AddressFamily.InterNetworkV6: {
                                            //IPv6ですね
                                            string stOpen = addrList[i].Address.ToString();
                                            log(logTag + " machineIP=" + stOpen);
                                            //ゲートウェイ検索
                                            foreach (System.Net.NetworkInformation.GatewayIPAddressInformation gip in addr0.GatewayAddresses) {
                                                // The try around each gateway keeps an exception
                                                // from one gateway from skipping the remaining
                                                // gateways of this interface.
                                                try {
                                                    var ip = gip.Address;
                                                    String stFw = ip.ToString();
                                                    log(logTag + " gwAddr=" + stFw);
                                                    if (open) {//開く時
                                                        string resErr = open_firewallPort(stOpen, stFw, port);
                                                        // Any result not starting with the OK prefix,
                                                        // whether an NG code or an NGEX exception text, is
                                                        // treated as failure and the next gateway is tried.
                                                        if (resErr.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                                                            log(logTag + " Opened");
                                                            return true;
                                                        }
                                                    } else {
                                                        string resErr = close_firewallPort(stOpen, stFw, port);
                                                        if (resErr.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                                                            log(logTag + " Closed");
                                                            return true;
                                                        }
                                                    }
                                                } catch (Exception ex) {
                                                    eLog(logTag + ex.ToString());
                                                }
                                                log(logTag + " search next Gateway...");
                                            }
                                            // The break leaves only the switch; the for loop then
                                            // continues with the next address, which can try the
                                            // same gateways again with another machine IP.
                                            break;
                                        }
                                        case AddressFamily.InterNetwork: {
                                            //IPv4ですね
                                            string stOpen = addrList[i].Address.ToString();
                                            log(logTag + " machineIP=" + stOpen);
                                            //ゲートウェイ検索
                                            foreach (System.Net.NetworkInformation.GatewayIPAddressInformation gip in addr0.GatewayAddresses) {
                                                try {
                                                    var ip = gip.Address;
                                                    String stFw = ip.ToString();
                                                    log(logTag + " gwAddr=" + stFw);
                                                    if (open) {//開く時
                                                        string resErr = open_firewallPort(stOpen, stFw, port);
                                                        if (resErr.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                                                            log(logTag + " Opened");
                                                            return true;
                                                        }
                                                    } else {
                                                        string resErr = close_firewallPort(stOpen, stFw, port);
                                                        if (resErr.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                                                            log(logTag + " Closed");
                                                            return true;
                                                        }
                                                    }
                                                } catch (Exception ex) {
                                                    eLog(logTag + ex.ToString());
                                                }
                                                log(logTag + " search next Gateway...");
                                            }
                                            break;
                                        }
                                        default: {
                                            // Addresses of any other family are skipped; continue
                                            // here moves the for loop to the next address.
                                            continue;
                                        }
                                    }//switch
                                }//for2
                            }
                        }
                    }catch ( Exception ex) {
                        eLog(logTag + ex.ToString());
                    }
                    log(logTag + " search next NIC...");
                }//for0
                // Reached when every interface was tried without success.
                log(logTag + " NotFound");
                return false;
            } catch (Exception e) {
                log(logTag + e.ToString());
            }
            return false;
        }



        /// <summary>
        /// UPnPでゲートウェイのポートを開放する
        /// </summary>
        /// <param name="machineIP"></param>
        /// <param name="firewallIP"></param>
        /// <param name="openPort"></param>
        /// <returns></returns>
        public string open_firewallPort(string machineIP, string firewallIP, int openPort) {
            // The port is put into the log tag so each trace line shows which mapping it belongs
            // to.
            string logTag = "[open_firewallPort][port=" + openPort + "]";
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", machineIP=" + machineIP + " firewallIP=" + firewallIP);
                // resPort stays -1 unless discovery got a parseable location, so the check below
                // catches both a missing reply and a missing location header.
                int resPort = -1;
                string services = getServicesFromDevice(firewallIP, out resPort);
                if (resPort < 0) {
                    return TorveNix.KjString.NG_PREFIX + "999: port<0";
                }
                log(logTag + " getServicesFromDevice() returned " + services + ", port=" + resPort);
                // WANIPConnection is tried first; the description is searched as plain text for
                // this service type.
                string res = openPortFromService(services, "urn:schemas-upnp-org:service:WANIPConnection:1",
                    machineIP, firewallIP, resPort, openPort);
                if (res.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                    return res;
                } else if (res.StartsWith(TorveNix.KjString.NG_PREFIX + "888:", StringComparison.Ordinal)) {//サービス未検出なら種別を変えて検索しなおし
                    res = openPortFromService(services, "urn:schemas-upnp-org:service:WANPPPConnection:1",
                        machineIP, firewallIP, resPort, openPort);
                    if (res.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                        return res;
                    }
                }
                log(logTag + TorveNix.KjString.str_End + ", " + res);
                return res;
            } catch (Exception e) {
                // Exceptions become NGEX-prefixed strings carrying the tag and exception text, so
                // the caller still gets a string and never an exception.
                string res = logTag + e.ToString();
                eLog(res);
                return TorveNix.KjString.NGEX_PREFIX + res;
            }
        }

        /// <summary>
        /// Mirrors open_firewallPort step for step; machineIP is only logged here because
        /// DeletePortMapping does not name the internal client.
        /// </summary>
        public string close_firewallPort(string machineIP, string firewallIP, int closePort) {
            string logTag = "[close_firewallPort][port=" + closePort + "]";
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", machineIP=" + machineIP + " firewallIP=" + firewallIP);
                int resPort = -1;
                string services = getServicesFromDevice(firewallIP, out resPort);
                if (resPort < 0) {
                    return TorveNix.KjString.NG_PREFIX + "999: port<0";
                }
                log(logTag + " getServicesFromDevice() returned " + services + ", port=" + resPort);
                string res = closePortFromService(services, "urn:schemas-upnp-org:service:WANIPConnection:1",
                    firewallIP, resPort, closePort);
                if (res.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                    return res;
                } else if (res.StartsWith(TorveNix.KjString.NG_PREFIX + "888:", StringComparison.Ordinal)) {//サービス未検出なら種別を変えて検索しなおし
                    res = closePortFromService(services, "urn:schemas-upnp-org:service:WANPPPConnection:1",
                        firewallIP, resPort, closePort);
                    if (res.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) {
                        return res;
                    }
                }
                log(logTag + TorveNix.KjString.str_End + ", " + res);
                return res;
            } catch (Exception e) {
                string res = logTag + e.ToString();
                eLog(res);
                return TorveNix.KjString.NGEX_PREFIX + res;
            }
        }


        //見付からなければ空文字
        private string getServicesFromDevice(string firewallIP, out int resPort) {
            // The reply text starts empty so every failure in the UDP part leads to the
            // empty-string return below.
            string logTag = "[getServicesFromDevice]";
            string queryResponse = "";
            resPort = -1;
            Socket sender = null;
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", fwIp=" + firewallIP);
                // The query asks only for root devices and ends with blank lines so the request
                // header is terminated.
                string strQuery =
@"M-SEARCH * HTTP/1.1
Host:" + firewallIP + @":1900
ST:upnp:rootdevice
Man:""ssdp:discover""
MX:3" + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;
                // The socket is IPv4 UDP, and the request is sent straight to the given gateway
                // address on the SSDP port rather than to a multicast group.
                sender = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Dgram,
                    ProtocolType.Udp);

                IPEndPoint upnp_endp = new IPEndPoint(IPAddress.Parse(firewallIP), 1900);

                // With a 5000 ms receive timeout, a silent gateway makes ReceiveFrom throw; the
                // catch logs it, queryResponse stays empty and the method returns "".
                sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

                log(logTag + " send query:\r\n" + strQuery);

                //送受信する
                byte[] sendBytes = Encoding.ASCII.GetBytes(strQuery);
                sender.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, upnp_endp);
                IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                EndPoint senderRemote = remoteIpEndPoint;
                // Only the first reply datagram is read, and only into 1024 bytes; the whole
                // buffer is decoded, so the unused tail turns into NUL characters in the text.
                byte[] res1024 = new byte[1024];
                sender.ReceiveFrom(res1024, ref senderRemote);

                queryResponse = Encoding.ASCII.GetString(res1024);
                log(logTag + " queryResponse:\r\n" + queryResponse);

            } catch (Exception e) {
                eLog(logTag + e.ToString());
            } finally {
                if (sender != null) {
                    // The socket is closed in finally whether the exchange worked or threw.
                    sender.Close();
                }
            }
            System.Net.WebClient web = null;
            try {
                if (TorveNix.KjString.isNOZLS(queryResponse)) {
                    return "";
                }
                string location = "";
                string[] lines = queryResponse.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines) {
                    if (line.ToLower().StartsWith("location")) {
                        location = line.Substring(line.IndexOf(':') + 1);
                        break;
                    }
                }
                // A reply without a location header returns "" while resPort is still -1, which
                // the callers report as "999: port<0".
                if (location.Length < 1) {
                    return "";
                }
                //uri == {http://192.168.1.1:49493/igd.xml}
                Uri uri = new Uri(location);
                // For the example above, resPort becomes 49493; it is set before the download, so
                // a failed download leaves a valid port but an empty description, which
                // openPortFromService then rejects with its "999:" params code.
                resPort = uri.Port;    //== gatewayPort
                log(logTag + " Got location=" + location + " resPort=" + resPort );
                //リクエストしたサービスに関連したすべての情報を取得
                try {
                    // The description page is fetched with WebClient and the client is disposed
                    // before the text is returned.
                    web = new System.Net.WebClient();
                    string services = web.DownloadString(location);
                    try {
                        web.Dispose();
                    } catch { }
                    return services;
                } catch ( Exception e) {
                    eLog(logTag + e.ToString());
                }
            }
            catch { }
            try {
                // web is still null when the download never started; the Dispose call is wrapped
                // so that case is swallowed too.
                web.Dispose();
            } catch { }
            return "";
        }

        /// <summary>
        /// Builds and POSTs a SOAP AddPortMapping to the control URL found after serviceType in
        /// services, and returns OK plus the response body, NG plus a code, or NGEX plus exception
        /// text.
        /// </summary>
        private string openPortFromService(string services, string serviceType, string machineIP, string firewallIP, int gatewayPort, int portToForward) {
            string logTag = "[openPortFromService][" + portToForward + "]";
            try {
                log(logTag + TorveNix.KjString.str_Enter);
                log(logTag + " serviceType=" + serviceType + " mIP=" + machineIP + " fwIP=" + firewallIP + " gwPort=" + gatewayPort);
                log(logTag + " services:\r\n" + services);

                // An empty description yields code 999, which the caller does not retry with the
                // other service type.
                if (TorveNix.KjString.isNOZLS(services)) {
                    return TorveNix.KjString.NG_PREFIX + "999:" + logTag + " params";
                }
                // The first occurrence of the service type text marks where to look; code 888 for
                // a missing type is the signal open_firewallPort uses to retry.
                int num = services.IndexOf(serviceType);
                if ( num < 0 ) {
                    string res0 = logTag + " 'serviceType' NotFound in 'services'";
                    eLog(res0);
                    return TorveNix.KjString.NG_PREFIX + "888:" + res0;
                }
                // The control URL is the first controlURL element after the service type, e.g.
                // "…WANIPConnection:1</serviceType>…<controlURL>/ctl/IPConn</controlURL>" gives
                // "/ctl/IPConn"; if the text is not found, the Substring calls throw and the catch
                // returns NGEX.
                string sub = services.Substring(num);
                string part1 = "<controlURL>";
                string part2 = "</controlURL>";
                sub = sub.Substring(sub.IndexOf(part1) + part1.Length);
                sub = sub.Substring(0, sub.IndexOf(part2));
                log(logTag + " controlURL=" + sub);

                // External and internal port are both portToForward, the protocol is fixed to TCP,
                // the remote host is empty and the internal client is machineIP, so one call maps
                // one TCP port straight through to this machine.
                string soapBody = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"" + " s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
                                + "<u:AddPortMapping xmlns:u=\"" + serviceType + "\">" + "<NewRemoteHost></NewRemoteHost><NewExternalPort>"
                                + portToForward.ToString() + "</NewExternalPort><NewProtocol>TCP</NewProtocol>" + "<NewInternalPort>" + portToForward.ToString()
                                + "</NewInternalPort><NewInternalClient>" + machineIP + "</NewInternalClient><NewEnabled>1</NewEnabled>"
                                + "<NewPortMappingDescription>RenvoTix</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration></u:AddPortMapping></s:Body></s:Envelope>";
                byte[] soapBodyBytes = Encoding.ASCII.GetBytes(soapBody);
                log(logTag + " soapBody:\r\n" + soapBody);
                //// POST!!
                string url = "http://" + firewallIP + ":" + gatewayPort.ToString();
                string url2 = sub;
                string httpUrl = KjTcpIp.HttpAccess.createURL(url, url2);
                log(logTag + " url: " + httpUrl);

                KjTcpIp.HttpAccess ht = new KjTcpIp.HttpAccess(null,httpUrl,null,false,_wkDir);
                ht.log = this._log;
                // The SOAPAction header must name the same service type as the body's xmlns:u,
                // e.g. "urn:schemas-upnp-org:service:WANIPConnection:1#AddPortMapping".
                ht.addHeader("SOAPAction: \"" + serviceType + "#AddPortMapping\"");
                ht.minimumWaitMsec = 60000;//1分
                if ( ! ht.init_postHeader(firewallIP, gatewayPort, false,
                    "text/xml;charset=\"utf-8\"", soapBodyBytes)) {
                    string res0 = logTag + " init_postHeader() returned false";
                    eLog(res0);
                    return TorveNix.KjString.NG_PREFIX + "999:" + res0;

                }
                // A failed request yields code 999 and is not retried with the other service type.
                if ( ! ht.getWebPage(60, 0, false)) {
                    string res0 = logTag + " ? getWebPage(), httpUrl=" + httpUrl;
                    eLog(res0);
                    return TorveNix.KjString.NG_PREFIX + "999:" + res0;
                }
                log(logTag + " ResultCode=" + ht.ResultCode.Value + " Got:" + TorveNix.KjString.CrLf + ht.PageTextBody);
                // A SOAP fault reply is detected by an s:Fault element; its errorCode and
                // errorDescription, each "???" when absent, become "NG" + code + ":" +
                // description.
                TorveNix.KjString body2 = new TorveNix.KjString(ht.PageTextBody);
                string body3 = body2.Xml_getElement("s:Fault");
                //s:Fault/detail/UPnPError
                if (body3 != null) {
                    body2.String = body3;
                    string errCode = body2.Xml_getElement("errorCode","???");
                    string errDesc = body2.Xml_getElement("errorDescription","???");
                    return TorveNix.KjString.NG_PREFIX + errCode + ":" + errDesc;
                }

                log(logTag + "End, Setting port forwarding: " + portToForward.ToString());
                // Without a fault, the whole response body is returned after the OK prefix.
                return TorveNix.KjString.OK_PREFIX + ht.PageTextBody;

            } catch (Exception e) {
                eLog(logTag + e.ToString());
                return TorveNix.KjString.NGEX_PREFIX + e.ToString();
            }
        }


        /// <summary>
        /// Same flow as openPortFromService but sends DeletePortMapping; it does not need the
        /// internal client address.
        /// </summary>
        private string closePortFromService(string services, string serviceType,
                string firewallIP, int gatewayPort, int portToForward) {
            string logTag = "[closePortFromService][" + portToForward + "]";
            try {
                log(logTag + TorveNix.KjString.str_Enter);
                log(logTag + " serviceType=" + serviceType + " fwIP=" + firewallIP + " gwPort=" + gatewayPort);
                log(logTag + " services:\r\n" + services);

                if (TorveNix.KjString.isNOZLS(services)) {
                    return TorveNix.KjString.NG_PREFIX + "999:" + logTag + " params";
                }
                // Unlike the open path, this search ignores case, so a description whose service
                // type differs only in letter case is still matched here.
                int num = services.IndexOf(serviceType, StringComparison.OrdinalIgnoreCase);
                if (num < 0) {
                    string res0 = logTag + " 'serviceType' NotFound in 'services'";
                    eLog(res0);
                    return TorveNix.KjString.NG_PREFIX + "888:" + res0;
                }
                string sub = services.Substring(num);
                string part1 = "<controlURL>";
                string part2 = "</controlURL>";
                sub = sub.Substring(sub.IndexOf(part1) + part1.Length);
                sub = sub.Substring(0, sub.IndexOf(part2));

                // DeletePortMapping identifies the mapping only by remote host, external port and
                // protocol, so these must equal the values used when the mapping was added.
                string soapBody = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\""
                    + " s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
                            + "<u:DeletePortMapping xmlns:u=\"" + serviceType + "\">" + "<NewRemoteHost></NewRemoteHost>"
                            + "<NewExternalPort>"
                            + portToForward.ToString()
                            + "</NewExternalPort><NewProtocol>TCP</NewProtocol>" + "</u:DeletePortMapping></s:Body></s:Envelope>";
                byte[] soapBodyBytes = Encoding.ASCII.GetBytes(soapBody);
                //// POST!!
                string httpUrl = KjTcpIp.HttpAccess.createURL("http://" + firewallIP + ":" + gatewayPort.ToString(), sub);
                KjTcpIp.HttpAccess ht = new KjTcpIp.HttpAccess(null, httpUrl, null, false, _wkDir);
                ht.log = this._log;
                ht.addHeader("SOAPAction: \"" + serviceType + "#DeletePortMapping\"");
                ht.minimumWaitMsec = 60000;//1分
                if (!ht.init_postHeader(firewallIP, gatewayPort, false,
                    "text/xml;charset=\"utf-8\"", soapBodyBytes)) {
                    string res0 = logTag + " init_postHeader() returned false";
                    eLog(res0);
                    return TorveNix.KjString.NG_PREFIX + "999:" + res0;

                }
                if (!ht.getWebPage(60, 0, false)) {
                    string res0 = logTag + " ? getWebPage(), httpUrl=" + httpUrl;
                    eLog(res0);
                    return TorveNix.KjString.NG_PREFIX + "999:" + res0;
                }
                log(logTag + " ResultCode=" + ht.ResultCode.Value + " Got:" + TorveNix.KjString.CrLf + ht.PageTextBody);
                TorveNix.KjString body2 = new TorveNix.KjString(ht.PageTextBody);
                string body3 = body2.Xml_getElement("s:Fault");
                //s:Fault/detail/UPnPError
                if (body3 != null) {
                    body2.String = body3;
                    string errCode = body2.Xml_getElement("errorCode", "???");
                    string errDesc = body2.Xml_getElement("errorDescription", "???");
                    return TorveNix.KjString.NG_PREFIX + errCode + ":" + errDesc;
                }

                log(logTag + "End, Delete port forwarding: " + portToForward.ToString());
                return TorveNix.KjString.OK_PREFIX + ht.PageTextBody;

            } catch (Exception e) {
                eLog(logTag + e.ToString());
                return TorveNix.KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// M-SEARCHでlocationを取得し、そのページを取得する
        /// </summary>
        /// <param name="hostAddr"></param>
        /// <param name="st_str"></param>
        /// <param name="mx">検索を送ってから応答を待つ時間</param>
        /// <returns></returns>
        public KjTcpIp.HttpAccess UPnP_search(string hostAddr, string st_str, int mx, out string location
            ) {
            // Sends one M-SEARCH with the given search target and MX, reads the first reply and
            // returns the fetched description page, or null when the send, receive, location parse
            // or page fetch fails.
            string logTag = "[UPnP_search]";
            byte[] res1024 = null;
            location = null;
            Socket sender = null;

            try {
                log(logTag + TorveNix.KjString.str_Enter);
                string strQuery =
@"M-SEARCH * HTTP/1.1
Host: " + hostAddr + @":1900
Man: ""ssdp:discover""
MX: " + mx + @"
ST: " + st_str + @"" + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;

                sender = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Dgram,
                    ProtocolType.Udp);

                IPEndPoint upnp_endp = new IPEndPoint(IPAddress.Parse(hostAddr), 1900);

                // The receive timeout is the MX wait plus two seconds, e.g. mx = 3 gives 3 * 1000
                // + 2000 = 5000 ms.
                sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, mx * 1000 + 2000);

                log(logTag + " send query:\r\n" + strQuery);

                //送受信する
                byte[] sendBytes = Encoding.ASCII.GetBytes(strQuery);
                sender.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, upnp_endp);
                IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                EndPoint senderRemote = remoteIpEndPoint;
                // The buffer here holds 2048 bytes, twice the size used in getServicesFromDevice,
                // and only the first datagram is kept.
                res1024 = new byte[2048];
                sender.ReceiveFrom(res1024, ref senderRemote);

            } catch (Exception e) {
                eLog(logTag + e.ToString());
                // Returning from the catch still runs the finally block, so the socket is closed
                // on every path.
                return null;
            } finally {
                if (sender != null) {
                    sender.Close();
                }
            }

            //get_location
            string[] dummy;
            // The split header lines are not used here; only the location is needed.
            location = get_location(res1024, out dummy);
            if (TorveNix.KjString.isNOZLS(location)) {
                return null;
            }

            //Getter
            return this.getHtmlPage(location);
        }

        /// <summary>
        /// Performs a plain GET of url and returns the HttpAccess holding the result, or null on
        /// any failure; exceptions are swallowed.
        /// </summary>
        private KjTcpIp.HttpAccess getHtmlPage(string url) {
            string logTag = "[getHtmlPage]";
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", url=" + url);

                // This ProxySet is used only to fill server, port and the https flag from the url
                // below.
                KjTcpIp.ProxySet proxyCtrl = new KjTcpIp.ProxySet(false, false, "", -1, "", -1, null);
                KjTcpIp.HttpAccess ht = null;

                ht = new KjTcpIp.HttpAccess(null, url, null, false,_wkDir);
                ht.log = this._log;
                ht.Hd_simpleMode = true;
                // The minimum wait for the description page is 5000 ms.
                ht.minimumWaitMsec = 5000;	//5秒

                string server;
                int serverPort;
                bool isHttps;
                proxyCtrl.getServer(url, out server, out serverPort, out isHttps);
                if (!ht.init_getHeader(server, serverPort, proxyCtrl.AbsoluteURI, false)) {
                    return null;
                }

                if (!ht.getWebPage(30, 9999, isHttps)) {
                    eLog(logTag + " ? getWebPage(), httpUrl=" + url);
                    return null;

                }
                return ht;

            } catch {
            }
            return null;

        }

        /// <summary>
        /// 返答からlocationを取得し、各行をlinesに返す
        /// </summary>
        /// <param name="data"></param>
        /// <param name="lines"></param>
        /// <returns></returns>
        private string get_location(byte[] data, out string[] lines) {
            string logTag = "[get_location]";
            lines = null;
            string st0;
            try {
                log(logTag + TorveNix.KjString.str_Enter );

                //Encodingは必要かも知れないので入れておこう
                st0 = Encoding.ASCII.GetString(data);
                log(logTag + " queryResponse:\r\n" + st0);
                
                lines = st0.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string loc = null;
                foreach (string line in lines) {
                    // The colon is part of the match here, so a header like "Location:" matches
                    // case-insensitively but a longer name starting with "location" does not,
                    // which is stricter than getServicesFromDevice.
                    if (line.ToLower().StartsWith("location:")) {
                        try {
                            loc = line.Substring(line.IndexOf(':') + 1);
                        } catch { }
                        if (loc == null) {
                            return null;
                        }
                        loc = loc.Trim();
                        if (loc.Length < 1) {
                            return null;
                        }
                        return loc;
                    }
                }
            } catch {
            }
            return null;
        }

        /// <summary>
        /// InterNetGatewayDeviceの応答から、
        /// WAN接続サービスのcontrolURLを集める
        /// </summary>
        /// <returns></returns>
        public TorveNix.StringUtil collectUrls_wanConnectionCtrl(out string st,
            ref TorveNix.StringUtil info
            ) {
            //URL配列
            TorveNix.StringUtil res = new TorveNix.StringUtil(null);
            string location;
            st = "urn:schemas-upnp-org:service:WANPPPConnection:1";
            // The PPP type is tried first; st only switches to WANIPConnection when no device
            // answered that search.
            KjTcpIp.HttpAccess htV2 = UPnP_search("239.255.255.250", st, 3, out location);
            if (htV2 == null) {
                st = "urn:schemas-upnp-org:service:WANIPConnection:1";
            }
            // This search runs in both cases, so when the PPP search succeeded it is sent once
            // more with the same type and only this second result is used.
            htV2 = UPnP_search("239.255.255.250", st, 3, out location);
            if (htV2 == null) {
                return null;
            }
            // Relative control URLs are resolved against the description location unless the page
            // has a URLBase element, whose inner text then becomes the base.
            string location2 = location;
            string htP = htV2.PageTextBody;
            int ix0 = KjTcpIp.webPageFormParams.findTagByAttribute(htP, 0, "<URLBase", null);
            int aIx1, aIx2;
            if (ix0>= 0) {
                location2 = KjTcpIp.webPageFormParams.getTagInner(htP, ix0, "URLBase", out aIx1, out aIx2);
            }
            //循環的処理
            int serviceListIx = KjTcpIp.webPageFormParams.findTagByAttribute(htP, 0, "<serviceList", null);
            if (serviceListIx < 0) {
                return null;
            }
            // Searching starts just past "<serviceList" so the serviceList tag itself is not taken
            // as a "<service" tag.
            serviceListIx += "<serviceList".Length;
            int ix1,ix2;
            // Each pass extracts one service block and moves the search position to ix2 from
            // getTagInner; the loop ends when no further "<service" tag is found or that position
            // goes negative.
            while (serviceListIx >= 0) {
                ix0 = KjTcpIp.webPageFormParams.findTagByAttribute(htP, serviceListIx, "<service", null);
                if ( ix0 < 0) {
                    break;
                }
                //出来るだけ具体的なレベルで抽出して判定しよう
                string service = KjTcpIp.webPageFormParams.getTagInner(htP, ix0, "service", out ix1, out ix2);
                serviceListIx = ix2;
                // The inner while acts as a block that can be left early; every path through it
                // ends in break, so it runs at most once per service.
                while (TorveNix.KjString.notNOZLS(service)) {
                    ix0 = KjTcpIp.webPageFormParams.findTagByAttribute(service, 0, "<serviceType", null);
                    if ( ix0 < 0) {
                        break;
                    }
                    string service2 = KjTcpIp.webPageFormParams.getTagInner(service, ix0, "serviceType", out ix1, out ix2);
                    // Only an exact, case-sensitive match with st passes, so services of other
                    // types are skipped.
                    if ( TorveNix.KjString.isNOZLS(service2) || (!service2.Equals(st)) ) {
                        break;
                    }
                    //ここ迄で問題なし
                    if (info != null) {
                        // The block is recorded in info as soon as its type matches, even if it
                        // then turns out to have no controlURL.
                        info.add(service);
                    }
                    ix0 = KjTcpIp.webPageFormParams.findTagByAttribute(service, 0, "<controlURL", null);
                    if ( ix0 < 0) {
                        break;
                    }
                    string serviceCtrlUrl = KjTcpIp.webPageFormParams.getTagInner(service, ix0, "controlURL", out ix1, out ix2);
                    if (TorveNix.KjString.isNOZLS(serviceCtrlUrl)) {
                        break;
                    }
                    // The controlURL is joined to location2 so callers receive absolute URLs ready
                    // for upnp_sendSoapAction.
                    string fromctrl2 = KjTcpIp.HttpAccess.createURL(location2, serviceCtrlUrl);
                    res.add(fromctrl2);
                    break;
                }
            }
            // An empty collection is turned into null so callers need only one check.
            if ( res.Length < 1) {
                res = null;
            }
            return res;
        }


        /// <summary>
        /// Sends GetExternalIPAddress to ctrl_url for service type st and returns the HttpAccess
        /// holding the reply, which the caller must parse; null on encoding failure, request
        /// failure or exception.
        /// </summary>
        public KjTcpIp.HttpAccess getGlobalIp(string ctrl_url, string st) {
            string logTag = "[getGlobalIp]";
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", ctrl_url=" + ctrl_url + " st=" + st);
                string post0 =
@"<?xml version=""1.0""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" s:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><s:Body><u:GetExternalIPAddress xmlns:u=""" + st + @"""></u:GetExternalIPAddress></s:Body></s:Envelope>";
                string charset = "utf-8";
                // Uni2Other encodes the envelope in the named charset and takes charset by
                // reference; when it returns null no request is sent.
                byte[] data = TorveNix.ByteConv.Uni2Other(post0, ref charset);
                // The while acts as an if: its body returns on the first pass.
                while (data != null) {
                    return this.upnp_sendSoapAction(ctrl_url, st + "#GetExternalIPAddress", data);
                }
            }
            catch (Exception e) {
                eLog(logTag + e.ToString());
            }
            return null;
        }

        //Send SOAP Action
        public KjTcpIp.HttpAccess upnp_sendSoapAction(string ctrl_url, string soapAction ,byte[] pData) {
            string logTag = "[upnp_sendSoapAction]";
            try {
                log(logTag + TorveNix.KjString.str_Enter + ", " + soapAction);
                KjTcpIp.HttpAccess ht = null;
                //POSTでダメならM-POSTで再送
                for (int i = 0; i < 2; i++) {

                    // A new HttpAccess is built for each attempt so headers and state from the
                    // POST attempt do not carry into the M-POST attempt.
                    KjTcpIp.ProxySet proxyCtrl = new KjTcpIp.ProxySet(false, false, "", -1, "", -1, null);
                    ht = new KjTcpIp.HttpAccess(null, ctrl_url, null, false,_wkDir);
                    ht.log = this._log;
                    ht.Hd_simpleMode = true;
                    // Each attempt waits at least 4000 ms.
                    ht.minimumWaitMsec = 4000;	//4秒あれば充分だろう
                    string server;
                    int serverPort;
                    bool isHttps;
                    proxyCtrl.getServer(ctrl_url, out server, out serverPort, out isHttps);
                    ht.addHeader("SOAPAction: \"" + soapAction + "\"");
                    ht.PostData = pData;
                    string methodTmp = "POST";
                    if (i == 1) {
                        //ダメならM-POST
                        methodTmp = "M-POST";
                    }
                    // A failure to build the request header aborts at once without trying M-POST.
                    if (!ht.init_header(server, serverPort, proxyCtrl.AbsoluteURI, methodTmp, false, "text/xml; charset=\"utf-8\"")) {
                        eLog(logTag + " init_header() false");
                        return null;
                    }

                    // A failed getWebPage is only logged; the status code is still checked below,
                    // so anything other than 200 moves on to the next attempt.
                    if (!ht.getWebPage(30, 9999, isHttps)) {
                        eLog(logTag + " ? getWebPage(), ctrl_url=" + ctrl_url);
                    }
                    if (ht.ResultCode.Value == 200) {
                        log(logTag + " End, Code=" + ht.ResultCode.Value + " Got:\r\n" + ht.PageTextBody);
                        return ht;
                    } else {
                        log(logTag + " Try Next, Code=" + ht.ResultCode.Value + " Got:\r\n" + ht.PageTextBody);
                    }
                }
            } catch ( Exception e) {
                eLog(logTag + e.ToString() );
            }
            return null;
        }
    }
}
