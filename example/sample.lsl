<?xml version="1.0" encoding="UTF-8"?>
<Layout version="1.6.1">
  <Mode>Vertical</Mode>
  <Components>
    <Component>
      <Path>LiveSplit.Timer.dll</Path>
      <Settings>
        <Accuracy>.234</Accuracy>
      </Settings>
    </Component>
    <Component>
      <Path>LiveSplit.Analytics.dll</Path>
      <Settings>
        <ApiKey>sample-key</ApiKey>
        <AutoUpload>True</AutoUpload>
        <UseProxyBypass>False</UseProxyBypass>
        <EnableLogging>True</EnableLogging>
        <TimePrecision>-1</TimePrecision>
      </Settings>
    </Component>
  </Components>
</Layout>
